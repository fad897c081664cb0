/*
 * Pairs a received byte count with the bytes themselves for simulator data events; both are
 * read-only after construction.
 */
using System;
namespace RENBEREN.Device.Events
{
    public class SimulatorDataReceivedEventArgs : EventArgs
    {
        private byte[] data = null;
        private int available = -1;
        /// <summary>
        /// Available is taken as given, not derived from the array's length.
        /// </summary>
        public SimulatorDataReceivedEventArgs(int received, byte[] bytes)
        {
            available = received;
            data = bytes;
        }
        public int Available
        {
            get { return available; }
        }
        public byte[] Data
        {
            get { return data; }
        }
    }
}
