/*
 * Bundles an integer type, a JSON string and a byte array into event arguments, exposed read-only
 * once the constructor sets them.
 */
using System;

namespace SdkWsWrapper.pos.events
{
    public class WsEventArgs : EventArgs
    {
        private string _jsonString;
        private int _type;
        private byte[] _clone;

        public WsEventArgs(int type, string jsonString, byte[] clone)
        {
            _jsonString = jsonString;
            _type = type;
            // The array is stored as passed, not copied, so caller changes show through Clone.
            _clone = clone;
        }

        public String JsonString => _jsonString;

        public int Type => _type;

        public byte[] Clone => _clone;
    }
}
