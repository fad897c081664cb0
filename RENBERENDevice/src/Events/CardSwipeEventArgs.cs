/*
 * Carries the results of a card swipe to event handlers: a message id, status, source and raw
 * bytes, each fixed by the constructor and exposed through read-only getters.
 */
using System;
namespace RENBEREN.Device.Events
{
    public class CardSwipeEventArgs : EventArgs
    {
        private int _msgId;
        private int _status;
        private int _source;
        private byte[] _data;

        /// <summary>
        /// The array is kept by reference, not copied.
        /// </summary>
        public CardSwipeEventArgs(int msgId, int status, int source, byte[] data)
        {
            _msgId = msgId;
            _status = status;
            _data = data;
            _source = source;
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public int Source
        {
            get { return _source; }
        }

        public int Status
        {
            get { return _status; }
        }

        public int MsgId
        {
            get { return _msgId; }
        }
    }
}
