/*
 * Declares an empty internal class that has only a parameterless constructor.
 */
using RENBEREN.Device.Comm;
using RENBEREN.Device.Events;
using RENBEREN.Device.Terminal.Telium.RBA;

namespace RENBEREN.Device.Comm
{
    class HidStream
    {
        public HidStream()
        {
        }
    }
}
