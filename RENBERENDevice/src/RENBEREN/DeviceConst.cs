/*
 * Collects the SDK's shared constants: debit application identifiers, event and device type codes,
 * numeric data types with their EMV subtypes, response code type names, card and PIN source bytes,
 * and the string keys used in request and event dictionaries. Several values are repeated under
 * second names. The capability, signature format and address constants match those in
 * DeviceImplementationConst.
 */
using System;
using System.Linq;

namespace RENBEREN
{
	public abstract class DeviceConst
	{

		/// <summary>
		/// Debit application identifiers are written as 14-character hex digit strings, and
		/// KEY_US_DBT_AID and KEY_US_DBT_AID_FLAG below are the key names paired with them.
		/// </summary>
		public const String US_DEBIT_AID_DS = "A0000001524010";	// Discover
		public const String US_DEBIT_AID_DNA = "A0000006200620";     // Discover USA compliant
		public const String US_DEBIT_AID_MC = "A0000000042203";		// Mastercard
		public const String US_DEBIT_AID_VI = "A0000000980840";		// Visa

		public const String KEY_US_DBT_AID = "USDBTAID";
		public const String KEY_US_DBT_AID_FLAG = "USDBTAIDFlag";

		public const String EVENT_SOURCE = "EventSource";

		//DeviceSDK will never produce data type "0" from a device. These will always come from the SDK
		//DeviceSDK also needs to produce errors originating from the SDK itself i.e. such as bad requests issued
		public const int EVENT_TYPE_DATA = 1;
		public const int EVENT_TYPE_ERROR = 2;

        /**
         * System
         */
		public const int SYSTEM = 0;

        /**
         * Device Types
         */
        public const int DEVICE_MSR = 1;
        /// <summary>
        /// Device codes continue in sequence from DEVICE_MSR = 1 up to DEVICE_DISPLAY = 5, and HOST
        /// takes the next value, 6.
        /// </summary>
        public const int DEVICE_SCRW = 2;
		public const int DEVICE_PINPAD = 3;
		public const int DEVICE_SIGCAP = 4;
        public const int DEVICE_DISPLAY = 5;
		public const int HOST = 6;

        /**
         * Defiend Data Types
         */
        public const int DATA_TYPE_SYSTEM = 0;
        /// <summary>
        /// Data type codes are not sequential: card read 35, display form 36, signature 41, PIN
        /// entry 49, EMV 51. The VAL_ constants further down reuse 35, 36, 41 and 49.
        /// </summary>
        public const int DATA_TYPE_CARD_READ = 35;
        public const int DATA_TYPE_DISPLAY_FORM = 36;
        public const int DATA_TYPE_PIN_ENTRY = 49;
		public const int DATA_TYPE_SIG_CAP = 41;
		public const int DATA_TYPE_SIG_STATUS = 32;
        public const int DATA_TYPE_EMV = 51;

        /// <summary>
        /// Apart from DATA_TYPE_EMV_STATUS = 9, these EMV subtype values equal the EMV_ flow
        /// constants below. For example, DATA_TYPE_EMV_AUTH_DATA and EMV_AUTHREQ are both 3, so
        /// either set matches the same value.
        /// </summary>
        public const int DATA_TYPE_EMV_STATUS = 9;
        public const int DATA_TYPE_EMV_STATUS_DATA = 1;
        public const int DATA_TYPE_EMV_CARD_DATA = 2;
        public const int DATA_TYPE_EMV_AUTH_DATA = 3;
        public const int DATA_TYPE_EMV_STTL_DATA = 5;
        public const int DATA_TYPE_EMV_USCDBTAID_DATA = 7;
        

        /**
         * Defined Response Code Types
         *
         * Note: to determine type of response code, need to 
         *       figure out request code and then determine type
         */
        public const String RESP_CODE_TYPE_EMV_TRANSACTION = "EMVTransactionResponseCode";
        public const String RESP_CODE_TYPE_CARD_READ = "CardReadResponseCode";
        public const String RESP_CODE_TYPE_DISPLAY = "DisplayResponseCode";
        public const String RESP_CODE_TYPE_PIN_ENTRY = "PINEntryResponseCode";
        public const String RESP_CODE_TYPE_SIG_DATA = "GetVariableResponseCode";
        public const String RESP_CODE_TYPE_SIG_STATUS_DATA = "SignatureResponseCode";
        public const String RESP_CODE_TYPE_SYSTEM = "SystemResponseCode";
		/**
		 * Defined media for card read stream
		 */
		public const byte SOURCE_CARD_DATA_CLESS = (byte)'C';
		/// <summary>
		/// Source bytes are the ASCII codes of single letters, for example 'M' is 77, so a received
		/// byte compares directly against these.
		/// </summary>
		public const byte SOURCE_CARD_DATA_ME = (byte)'H';
		public const byte SOURCE_CARD_DATA_MSR = (byte)'M';
		public const byte SOURCE_CARD_DATA_CHIP = (byte)'S';
		public const byte SOURCE_CARD_DATA_ERROR = (byte)'E';
		/**
		 * Defined media for pin read stream
		 */
		public const byte SOURCE_PIN_DATA_ERROR = (byte)'F';
       

        /// <summary>
        /// VAL_DATA_TYPE_CARD_READ equals DATA_TYPE_CARD_READ (35), VAL_BUTTON equals
        /// DATA_TYPE_DISPLAY_FORM (36), VAL_SIGNATURE_DATA equals DATA_TYPE_SIG_CAP (41) and
        /// VAL_PIN_DATA equals DATA_TYPE_PIN_ENTRY (49). VAL_LOAD_FILE (98) and VAL_ALPHANUMERIC
        /// (39) have no data-type twin.
        /// </summary>
        public const int VAL_DATA_TYPE_CARD_READ = 35;
        public const int VAL_LOAD_FILE = 98;
        public const int VAL_BUTTON = 36;
		public const int VAL_ALPHANUMERIC = 39;
		public const int VAL_SIGNATURE_DATA = 41;
		public const int VAL_PIN_DATA = 49;

        /**
         * Request IO constants
         */
        public const String KEY_REQUEST = "Request";
        public const String KEY_REQUEST_TYPE = "RequestType";
        public const string KEY_CVM_BYPASS = "CVMBypass";

        public const String REQUEST_TYPE_EMV = "EMV";

        /// <summary>
        /// String names of the EMV steps, from configuration through initiate, request, confirm and
        /// reset.
        /// </summary>
        public const string REQUEST_CONFIG_EMV = "ConfigEMV";
        public const string REQUEST_INITIATE_EMV = "InitiateEMV";
        public const string REQUEST_REQUEST_EMV = "RequestEMV";
        public const string REQUEST_CONFIRM_EMV = "ConfirmEMV";
        public const string REQUEST_RESET_EMV = "ResetEMV";
        


        /**
         * Request Data Constants
         */
        public const String KEY_DATA_TYPE = "DataType";
        public const String KEY_DATA_SUB_TYPE = "DataSubType";
        public const String KEY_ENCRYPTED_PIN = "encryptedPIN";
        public const String KEY_PIN_KSN = "pinKSN";
        /// <summary>
        /// KEY_ALPHANUMERIC_DATA holds the same string as KEY_BUTTON_ID and BUTTON_ID, so all three
        /// address one dictionary entry.
        /// </summary>
        public const String KEY_ALPHANUMERIC_DATA = "ButtonId";
        public const String KEY_BUTTON_ID = "ButtonId";
        public const String KEY_DOWNLOAD_STATUS = "DownloadStatus";
		/// <summary>
		/// These VAL_ tag-list names are strings, unlike the integer VAL_ codes above.
		/// </summary>
		public const String VAL_TRACK2EQUIV_TAGS = "Track2EquivalentDataTags";
		public const String VAL_AUTHORIZATION_TAGS = "AuthorizationTags";
		public const String VAL_CONFIRMATION_TAGS = "ConfirmationTags";

		public const String SIGNATURE_DATA = "SignatureData";
		public const String EVENT_SOURCE_SIGNATURE = "Signature";

		public const String COMMAND_CODE = "CommandCode";
		public const String ERROR_CODE = "ErrorCode";
		public const String ERROR_CODE_TYPE = "ErrorCodeType";
		public const String ERROR_RESPONSE_CODE = "ErrorResponseCode";
		public const String ERROR_DESCRIPTION = "ErrorDescription";

        public const String DEVICE_CONTROL = "DeviceControl";
    /**
	 * Various IO constants
	 */
	public const String DEVICE_PROP_TERM = "TERM";
	public const String TERMINAL_NAME = "TerminalName";
	public const String DEVICE_PROP_SN = "SN";
	public const String TERMINAL_SN = "TerminalSN";
	public const String DEVICE_PROP_APPVER = "APP_VER";
	public const String TERMINAL_APP_VER = "TerminalAppVer";

	/**
	 * EMV Specific values which conform to EMV flow event
	 */
	public const int EMV_FLOW_STATUS_DATA = 1;
	/// <summary>
	/// EMV flow values equal the DATA_TYPE_EMV_ subtypes, with gaps at 4 and 6 and EMV_CARD_STATUS
	/// at 9.
	/// </summary>
	public const int EMV_TRACK2_EQUIV = 2;
	public const int EMV_AUTHREQ = 3;
	public const int EMV_CONFIRM_RESP = 5;
	public const int EMV_USCDBTAID = 7;
	public const int EMV_CARD_STATUS = 9;

	/// <summary>
	/// These repeat names defined above or in DeviceImplementationConst: ENCRYPTED_PIN, PIN_KSN and
	/// BUTTON_ID match KEY_ENCRYPTED_PIN, KEY_PIN_KSN and KEY_BUTTON_ID.
	/// </summary>
	public const String USB_EVENT = "UsbEvent";
	public const String SIGNATURE_IMAGE = "SignatureImage";
	public const String ENCRYPTED_PIN = "encryptedPIN";
	public const String PIN_KSN = "pinKSN";
	public const String BUTTON_ID = "ButtonId";
	public const int SIGFORMAT_3BYTEASCII = 1;
	public const int SIGFORMAT_4BYTERAW = 2;

	public const String CAPABILITY_DISPLAY = "Capability_Display";
	public const String CAPABILITY_MSR = "Capability_MSR";
	public const String CAPABILITY_EMV = "Capability_SCRW";
	public const String CAPABILITY_SIGCAP = "Capability_SigCap";
	public const String CAPABILITY_PINPAD = "Capabiltiy_PINPad";

	/// <summary>
	/// ImplementersManager resolves DeviceImplementationConst.TELIUM_IMPL, whose type name differs
	/// from this one.
	/// </summary>
	public const String TELIUM_IMPL = "sdk.device.pinpad.telium.TeliumImplementation";

	public const String REMOTE_CLIENT_IMPL = "sdk.remote.rest.ReSTImplementation";
	public const String IPP320_IP = "192.168.1.89";
	public const String ISC250_IP = "192.168.1.82";
	public const String INGENICO_IP = "192.168.1.82";

	}
}
