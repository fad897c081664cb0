/*
 * Hands a download result to event handlers as an integer sub-command plus the same payload in raw
 * byte form and as a string, each set once in the constructor and read-only afterwards.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class DownloadEventArgs : EventArgs
    {
        private byte[] _rawData;
        private int _subCommand;
        private string _data;

        public DownloadEventArgs(int subCommand, byte[] rawData, string data)
        {
            this._rawData = rawData;
            this._subCommand = subCommand;
            this._data = data;
        }
        public byte[] RawData
        {
            get { return this._rawData; }
        }
        public int SubCommand
        {
            get { return this._subCommand; }
        }
        public string Data
        {
            get { return this._data; }
        }
    }
}
