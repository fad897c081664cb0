namespace RENBEREN.Device.Events
{
    /// <summary>
    /// Event routing args for data.
    /// </summary>
    public class DataEventArgs : PosEventArgs
    {
        /// <summary>
        /// Replaced by the constructor argument on every construction.
        /// </summary>
        private int _status = -1; 

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DataEventArgs(int status)
        {
            _status = status;
        }
        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public int Status
        {
            get { return _status; }
            // Writable after construction, so any holder of this instance can change the status
            // others read.
            set { _status = value; }
        }

        public override string ToString()
        {
            // Returns a fixed type name; the status is not included.
            return "DataEventArgs";
        }
    }
}
