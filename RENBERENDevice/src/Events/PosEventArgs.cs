using System;

namespace RENBEREN.Device.Events
{
    /// <summary>
    /// Represents the base class for data passed in POS Kernel event binding.
    /// </summary>
    [Serializable]
    abstract public class PosEventArgs : System.EventArgs
    {
        /// <summary>
        /// new DateTime() equals DateTime.MinValue; no member shown assigns this field afterwards.
        /// </summary>
        private  DateTime _timeStamp = new DateTime();

        /// <summary>
        /// Read-only from outside; stays 0 unless assigned within this class.
        /// </summary>
        private int _eventId = 0;

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected PosEventArgs()
        {
        }

        /// <summary>
        /// Gets a unique identifier for the event type.
        /// </summary>
        public int EventId
        {
            get { return _eventId; }
        }

        /// <summary>
        /// Gets timestamp when event was created.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }

        /// <summary>
        /// Fixed text; neither the event id nor the timestamp appears in it.
        /// </summary>
        public override string ToString()
        {
            return "PosEventArgs";
        }
    }
}
