using System;
using System.Text;

namespace RENBEREN.Device.Events
{
    public class ErrorEventArgs : PosEventArgs
    {
        /// <summary>
        /// -1 marks a code that was never set; both constructors overwrite it.
        /// </summary>
        int	_command = -1;
        int	_errorResponseCode = -1;
        /// <summary>
        /// Starts empty so ToString never prints null when the two-argument constructor is used.
        /// </summary>
        String _errorResponseString = "";

        /**
         * Constructor for ErrorEventArgs class.
         *
         * @param command Command that caused the event.
         * @param errorResponseCode Error code received from the device.
         */
        public ErrorEventArgs(int command, int errorResponseCode)
        {
            // The string keeps its empty default here.
            _command = command;
            this._errorResponseCode = errorResponseCode;
        }

        /**
         * Constructor for ErrorEventArgs class.
         *
         * @param command Command that caused the event.
         * @param errorResponseCode Error code received from the device.
         * @param errorResponseString String received from the device.
         */
        public ErrorEventArgs(int command, int errorResponseCode, String errorResponseString)
        {
            _command = command;
            this._errorResponseCode = errorResponseCode;
            // A null argument replaces the empty default, and ToString then appends nothing for
            // it.
            this._errorResponseString = errorResponseString;
        }

        public int Command
        {
            get { return _command; }
            set { _command = value; }
        }

        /**
         * The error code received from the device for an error.
         */
        public int ErrorResponseCode
        {
            get { return _errorResponseCode; }
            set { _errorResponseCode = value; }
        }

        /**
         * The error string received from the device.
         */
        public String ErrorResponseString
        {
            get { return _errorResponseString; }
            set { _errorResponseString = value; }
        }

        /**
         * A string representation including all attributes of the class.
         *
         * @return a string representation including all attributes of the class
         */
        public override String ToString()
	    {
		    // Output is one attribute per line after a header line; the last line has no trailing
		    // newline.
		    StringBuilder sb = new StringBuilder();
            sb.Append("ErrorEventArgs: ").Append('\n');
            sb.Append("Command: ").Append(_command).Append('\n');
            sb.Append("ErrorResponseCode: ").Append(_errorResponseCode).Append('\n');
            sb.Append("ErrorResponseString: ").Append(_errorResponseString);
		    return sb.ToString();
	    }
    }
}
