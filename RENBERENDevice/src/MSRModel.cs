/*
 * Holds card data as plain auto-properties with no validation and no link between them: cardholder
 * name parts, account number, expiration and service code, track contents both as strings and as
 * byte arrays, and an encrypted payload with its KSN. Setting one property never updates another,
 * so whatever fills this object must keep the string and byte forms of a track consistent. Until
 * set, strings and arrays are null, the bool is false, the char is '\0' and the int is 0.
 */
namespace RENBEREN.Device
{
    public class MsrModel
    {
        public MsrModel()
        {
        }

        /// <summary>
        /// Defaults to false; this class only stores the flag and acts on nothing.
        /// </summary>
        public bool TransmitSentinels
        {
            get;
            set;
        }

        public string AccountNumber
        {
            get;
            set;
        }

        public string ExpirationDate
        {
            get;
            set;
        }

        public string FirstName
        {
            get;
            set;
        }

        public string MiddleInitial
        {
            get;
            set;
        }

        public string Suffix
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        public string CardHolderName
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string ServiceCode
        {
            get;
            set;
        }

        public string Track1DataString
        {
            get;
            set;
        }

        public string Track2DataString
        {
            get;
            set;
        }

        /// <summary>
        /// The setters keep the caller's array reference rather than a copy, so later changes to
        /// that array show through these properties.
        /// </summary>
        public byte[] Track1Data
        {
            get;
            set;
        }

        public byte[] Track2Data
        {
            get;
            set;
        }

        public byte[] Track1DiscretionaryData
        {
            get;
            set;
        }

        public byte[] Track2DiscretionaryData
        {
            get;
            set;
        }

        public byte[] Track3Data
        {
            get;
            set;
        }

        public byte[] Clone
        {
            get;
            set;
        }

       /// <summary>
       /// Defaults to '\0' until a caller assigns it.
       /// </summary>
       public char Source
        {
            get;
            set;
        }

        /// <summary>
        /// Key serial number
        /// </summary>
        public string KSN
        {
            get;
            set;
        }

        public string EncryptedData
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to 0 and is set independently; it is never computed from EncryptedData.
        /// </summary>
        public int EncryptedTracks { get; set; }

        public string NonIsoDataString { get; set; }
    }
}
