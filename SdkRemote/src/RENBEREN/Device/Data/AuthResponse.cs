/*
 * Holds the fields of an authorisation reply, which RemoteClient.JsonAuthToDictionary fills from
 * JSON using DataContractJsonSerializer. Each DataMember field's name is the JSON key it reads.
 * Every value, amounts included, is a string, and fields absent from the JSON stay null.
 */
using System.Runtime.Serialization;

namespace RENBEREN.Device.Data
{
	[DataContract]
	public class AuthResponse
	{
		//MANDATORY Fields
		[DataMember]
		public string CompanyId;

		[DataMember]
		public string OriginalAuthAmount;

		[DataMember]
		public string PartialAuth;

		[DataMember]
		public string AuthAmount;

		[DataMember]
		public string RemainingAmount;

		[DataMember]
		public string ApprovalCode;

		[DataMember]
		public string Auth_Response;

		[DataMember]
		public string MaskedPan;

		[DataMember]
		public string Token;

		[DataMember]
		public string Status;
		//OPTIONAL Fields . Check for Null.
		[DataMember]
		public string ErrorText;

		[DataMember]
		public string AvsResponse;

		[DataMember]
		public string Cvv2Response;

		[DataMember]
		public string TransId;

		[DataMember]
		public string Stin;

		[DataMember]
		public string AdditionalData;

		[DataMember]
		public string saf_indicator;

		[DataMember]
		public string cat_indicator;

		[DataMember]
		public string trace_stin;

		[DataMember]
		public string ActionCode;

		[DataMember]
		public string AmountOutstanding;

		[DataMember]
		public string CardType;

		[DataMember]
		public string downgraded;

		[DataMember]
		public string certfile;

		/// <summary>
		/// SendRequest masks this value, along with certfile, certkeys and Token, before the raw
		/// reply is logged.
		/// </summary>
		[DataMember]
		public string certpasspwd;

		[DataMember]
		public string certkeys;

        [DataMember]
        public string VoiceAuth;

        [DataMember]
        public string routing;

        /// <summary>
        /// ParseAuthResponse turns each nested EMV tag into a dictionary entry keyed by its tag
        /// name.
        /// </summary>
        [DataMember]
		public RENBEREN.Device.Data.DeviceDataContracts.EMVTags emvTags;


        public AuthResponse() { }
    }
}
