/*
 * Declares a private event-source enum usable only inside SdkEnums; System takes the implicit
 * value 0.
 */
namespace RENBEREN.Device.Events
{
    public class SdkEnums
    {
        private enum EventSource
        {
            System,
            CardReader = 0x01,
            EMV = 0x02,
            Signature = 0x03,
            PIN = 0x04,
            Display = 0x05,
            Host = 0x06,
        }
    }
}
