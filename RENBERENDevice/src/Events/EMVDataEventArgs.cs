/*
 * Carries one EMV event as command, sub-command and response-code ints plus the raw payload bytes,
 * fixed at construction and read through get-only properties.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class EMVDataEventArgs : EventArgs
    {
        private byte[] _data;

        private int _subCommand;

        private int _command;

        private int _responseCode;

        public EMVDataEventArgs(int command, int subCommand, int rspCode, byte[] data)
        {
            // Keeps the array reference, so every handler reading Data sees the same bytes, and a
            // write to it by one handler is visible to all of them.
            this._data = data;
            this._subCommand = subCommand;
            this._command = command;
            this._responseCode = rspCode;
        }

        public byte[] Data
        {
            get
            {
                return _data;
            }
        }

        public int SubCommand
        {
            get
            {
                return _subCommand;
            }
        }

        public int Command
        {
            get
            {
                return _command;
            }
        }

        public int ResponseCode
        {
            get
            {
                return _responseCode;
            }
        }
    } 
}
