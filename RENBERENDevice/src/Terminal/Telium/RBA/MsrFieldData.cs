/*
 * Holds the fields read from a card's magnetic stripe as one read-only record: account number,
 * expiry date, service code, cardholder name parts, raw track bytes and discretionary bytes, plus
 * an integer source. The single constructor takes every value at once, and each property only
 * returns its stored field, so nothing changes after construction and no input is checked or
 * parsed.
 */
namespace RENBEREN.Device.Terminal.Telium.RBA
{
    public class MsrFieldData
    {
        private string _accountNumber;
        private string _expirationDate;
        private string _firstName;
        private string _middleInitial;
        private string _serviceCode;
        private string _suffix;
        private string _surname;
        /// <summary>
        /// The empty-string initializer never survives, because the only constructor always assigns
        /// the title argument over it, null included.
        /// </summary>
        private string _title = "";

        /// <summary>
        /// These arrays are kept by reference, so later changes by the caller to the arrays passed
        /// in also show through the properties.
        /// </summary>
        private byte[] _track1Data;
        private byte[] _track2Data;

        /// <summary>
        /// Stored separately from the full track bytes; the class does not check that they match
        /// any part of those tracks.
        /// </summary>
        private byte[] _track1DiscretionaryData;
        private byte[] _track2DiscretionaryData;

        private int _source;

        /// <summary>
        /// Every argument is stored exactly as given, so null or empty values pass through
        /// unchanged to the matching properties.
        /// </summary>
        public MsrFieldData(string accountNumber, string expirationDate,
            string firstName, string middleInitial,
            string serviceCode, string suffix,
            string surname, string title, 
            byte[] track1Data, byte[] track2Data,
            byte[] track1DiscretionaryData, byte[] track2DiscretionaryData, int source)
        {
            this._accountNumber = accountNumber;
            this._expirationDate = expirationDate;
            this._firstName = firstName;
            this._middleInitial = middleInitial;
            this._serviceCode = serviceCode;
            this._suffix = suffix;
            this._surname = surname;
            this._title = title;
            this._track1Data = track1Data;
            this._track2Data = track2Data;
            this._track1DiscretionaryData = track1DiscretionaryData;
            this._track2DiscretionaryData = track2DiscretionaryData;
            this._source = source;
        }

        public string AccountNumber
        {
            get
            {
                return this._accountNumber;
            }
        }

        public string ExpirationDate
        {
            get
            {
                return this._expirationDate;
            }
        }

        public string FirstName
        {
            get
            {
                return this._firstName;
            }
        }

        public string MiddleInitial
        {
            get
            {
                return this._middleInitial;
            }
        }

        public string ServiceCode
        {
            get
            {
                return this._serviceCode;
            }
        }

        public string Suffix
        {
            get
            {
                return this._suffix;
            }
        }

        public string Surname
        {
            get
            {
                return this._surname;
            }
        }

        public string Title
        {
            get
            {
                return this._title;
            }
        }

        /// <summary>
        /// Returns the same array held in the field, so a caller who writes into it changes what
        /// every other reader sees.
        /// </summary>
        public byte[] Track1Data
        {
            get
            {
                return this._track1Data;
            }
        }

        public byte[] Track2Data
        {
            get
            {
                return this._track2Data;
            }
        }

        public byte[] Track1DiscretionaryData
        {
            get
            {
                return this._track1DiscretionaryData;
            }
        }

        public byte[] Track2DiscretionaryData
        {
            get
            {
                return this._track2DiscretionaryData;
            }
        }

        /// <summary>
        /// Returned unchanged from the constructor argument; this class gives the number no meaning
        /// and checks no range.
        /// </summary>
        public int Source
        {
            get
            {
                return this._source;
            }
        }
    }
}
