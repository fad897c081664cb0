/*
 * Carries a USB event to handlers as a status and text, both set once by the constructor.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class UsbEventArgs : EventArgs
    {
        private string _data;
        private int _status;
        /// <summary>
        /// Neither argument is checked.
        /// </summary>
        public UsbEventArgs(int status, string data)
        {
            _data = data;
            _status = status;
        }

        public string Data
        {
            get { return _data; }
        }

        public int Status
        {
            get { return _status; }
        }
    }
}
