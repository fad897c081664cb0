using System;

namespace RENBEREN.Device.Events
{
    /// <summary>
    /// The SystemErrorEventArgs error class provides a SystemError event arguments.
    /// </summary>
    public class SystemErrorEventArgs : EventArgs
    {
        private int _systemErrorCode;
        private string _systemErrorDescription;

        public int SystemErrorCode
        {
            get { return this._systemErrorCode; }
        }

        public string SystemErrorDescription
        {
            get { return this._systemErrorDescription; }
        }

        /// <summary>
        /// Template constructor
        /// </summary>
        /// <param name="systemErrorCode"></param>
        /// <param name="systemErrorDescription"></param>
        public SystemErrorEventArgs(int systemErrorCode, string systemErrorDescription)
        {
            this._systemErrorCode = systemErrorCode;
            this._systemErrorDescription = systemErrorDescription;
        }
    }
}
