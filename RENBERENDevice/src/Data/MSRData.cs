/*
 * Carries one card read as a data contract: pan, expDate, name parts, serviceCode, raw track
 * strings, source and the ksn and encryption fields. Every field is written under its own name.
 */
using System.Runtime.Serialization;

namespace RENBEREN.Device.Data
{
    [DataContract]
    public class MSRData
    {
        [DataMember]
        public bool transmitSentinels;

        [DataMember]
        public string pan;

        [DataMember]
        public string expDate;

        [DataMember]
        public string firstName;

        [DataMember]
        public string middleInitial;

        [DataMember]
        public string suffix;

        [DataMember]
        public string lastName;

        [DataMember]
        public string cardHolderName;

        [DataMember]
        public string title;

        [DataMember]
        public string serviceCode;

        [DataMember]
        public string track1DataString;

        [DataMember]
        public string track2DataString;

        [DataMember]
        public char source;

        [DataMember]
        public string ksn;

        [DataMember]
        public string encryptedData;

        /// <summary>
        /// An int, so it serializes as a number while ksn and encryptedData stay strings.
        /// </summary>
        [DataMember]
        public int encryptedTracks;

        [DataMember]
        public string nonIsoDataString;
    }
}
