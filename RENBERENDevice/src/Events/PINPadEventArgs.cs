/*
 * Carries a PIN pad event to handlers as a message code, status and text, each fixed by the
 * constructor with no setters.
 */
using System;
namespace RENBEREN.Device.Events
{
    public class PINPadEventArgs : EventArgs
    {
        private string _data;
        private int _status;
        private int _msgCode;

        /// <summary>
        /// Data is stored as given, so a null value passes through unchecked.
        /// </summary>
        public PINPadEventArgs(int msgCode, int status, string data)
        {
            _msgCode = msgCode;
            _status = status;
            _data = data;
        }

        public string Data
        {
            get { return _data; }
        }

        public int Status
        {
            get { return _status; }
        }

        public int MsgCode
        {
            get { return _msgCode; }
        }

    }
}
