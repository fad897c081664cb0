/*
 * Carries one device stream result to event handlers: a status code, the received bytes with a
 * separately supplied length, and a text form of that data, all fixed at construction and exposed
 * read-only.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class DeviceStreamEventArgs : EventArgs
    {
        private StatusCode _statusCode;
        private CommandCode _commandCode;
        private byte[] _data;
        private string _dataString;
        private int _length;

        /// <summary>
        /// Arguments are stored as given: length is not checked against data.Length, and the array
        /// reference is kept rather than copied, so later changes by the caller show through Data.
        /// </summary>
        public DeviceStreamEventArgs(StatusCode statusCode, byte[] data, int length, string dataString)
        {
            this._statusCode = statusCode;
            this._data = data;
            this._length = length;
            this._dataString = dataString;
        }

        public StatusCode Status
        {
            get { return this._statusCode; }
        }
        public CommandCode Command
        {
            get { return this._commandCode; }
        }
        public byte[] Data
        {
            get { return this._data; }
        }
        public int Length
        {
            get { return this._length; }
        }
        public string DataString
        {
            get { return this._dataString; }
        }

        public enum CommandCode
        {
            Offline = 0x00,
            Online = 0x01,
            DeviceInfo = 0x07,
            HealthStats = 0x08,
            EnableReaders = 0x17,
            DisplayForm = 0x18,
            DisplayTandCs = 0x19,
            EnableClearTextEntry = 0x1B,
            SetVar = 0x1C,
            GetVar = 0x1D,
            DisplayAds = 0x1E,
            PINEntry = 0x1F,
            EMV = 0x21,
            Beep = 0x33,
            ConfigWrite = 0x3C,
            ConfigRead = 0x3D,
            FileWrite = 0x3E,
            FileRead = 0x3F,
            DeleteFile = 0x40,
            UpdateForm = 0x46,
            Reboot = 0x61
        }
        /// <summary>
        /// Status values are byte-sized codes; a byte not listed here still converts to this enum
        /// and then prints as its number in ToString.
        /// </summary>
        public enum StatusCode
        {
            Success = 0x00,
            SystemFailure = 0xF8,
            NoData = 0xF0,
            Timeout = 0xED,
        }
    }
}
