/*
 * Carries a display event to handlers as a command type, status, button id and text, all set once
 * in the constructor and only read afterwards.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class DisplayEventArgs : EventArgs
    {
        private int _status;
        private int _buttonId;
        private int _cmdType;
        private string _data;

        /// <summary>
        /// Argument order is command type, status, button id, then data.
        /// </summary>
        public DisplayEventArgs(int cmdType, int status, int buttonId, string data)
        {
            _status = status;
            _cmdType = cmdType;
            _buttonId = buttonId;
            _data = data;
        }

        public int Status
        {
            get { return _status; }
        }

        public int CmdType
        {
            get { return _cmdType; }
        }

        public int ButtonId
        {
            get { return _buttonId; }
        }

        public string Data
        {
            get { return _data; }
        }
    }
}
