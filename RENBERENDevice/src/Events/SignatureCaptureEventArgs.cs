using System;

namespace RENBEREN.Device.Events
{
    /// <summary>
    /// Response form Pinpad Message
    /// </summary>
    public class SignatureCaptureEventArgs : EventArgs
    {
        private byte[] _sigData;
        private int _sigFormat;
        private int _responseCode;
        private int _msgCode;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msgCode"></param>
        /// <param name="respCode"></param>
        /// <param name="format"></param>
        /// <param name="data"></param>
        public SignatureCaptureEventArgs(int msgCode, int respCode, int format, byte[] data)
        {
            this._sigData = data;
            this._sigFormat = format;
            this._responseCode = respCode;
            this._msgCode = msgCode;
        }

        /// <summary>
        /// Signature Data
        /// </summary>
        public byte[] SigData
        {
            get { return this._sigData; }
        }

        /// <summary>
        /// Signature Format
        /// </summary>
        public int SigFormat
        {
            get { return this._sigFormat; }
        }

        /// <summary>
        /// Response Code
        /// </summary>
        public int ResponseCode
        {
            get { return this._responseCode; }
        }

        /// <summary>
        /// Msg Code
        /// </summary>
        public int MsgCode
        {
            get { return this._msgCode; }
        }
    }
}
