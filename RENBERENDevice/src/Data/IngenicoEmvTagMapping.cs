using System;
using System.Linq;

namespace RENBEREN.Device.Data
{
    /// <summary>
    /// Terminal payment data tag ids; the trailing comments give field length and allowed values.
    /// </summary>
    public enum IngenicoEmvTagMapping
    {
        InteracAccountType = 0xD1001,// CHAR ( ‘1’ ) CHAR ( ’0’ ) CHAR ( ‘1’ ) 
        SignatureRequired = 0xD1002,// CHAR ( ‘0’ ) CHAR ( ‘1’ )
        ConfirmationResponseCode = 0xD1003,// CHAR ( ‘0’ ) CHAR ( ‘0’ ) APPROVED 

        //   ’0’ - NAK 
        ECRResponseAvailable = 0xD1004,// CHAR ( ‘0’ ) CHAR ( ‘1’ ) 
        /// <summary>
        /// Values in this block are ASCII character codes, not binary numbers.
        /// </summary>
        TransactionType = 0xD1005,      // (1 Char) 
        AuthorizationRequestMAC = 0xD1006, //16 hex characters
        AuthorizationResponseMAC = 0xD1007, //16 hex characters
        AuthorizationResponseTerminalSerialNumber = 0xD1008,//9 Char
        AuthorizationResponseBase24ResponseCode = 0xD1009,//2 Char  ‘00’ - Approved 
        AuthorizationResponseApprovalCode = 0xD100A,//6 Char
        AuthorizationResponseRetrievalReferenceNumber = 0xD100B,// 9 Char (Returns “000000000” if no value in transaction response message)
        AuthorizationResponseMACSessionKey = 0xD100C,//16 hex characters
        AuthorizationResponsePINSessionKey = 0xD100D,//16 hex characters
        UserLanguage = 0xD100E,//(2 Char)  ‘0x’ - English 
        //   '1x' - French 
        PinEntrySuccessful = 0xD100F,// (1 Char)   ‘0’ - PIN entry successful 
        //   '1’-    PIN entry unsuccessful due to invalid PIN 
        //   '2’-    PIN entry unsuccessful due to timeout 
        //   '3’-    PIN entry unsuccessful due to ‘CLEAR’ key pressed 
        //   '4’-    PIN entry unsuccessful due to other reasons 
        //       (Only valid via the Pinpad data commands) 
        ErrorResponseCode = 0xD1010,//(2 Char)   ‘01’ – Error in parsing message (see Section 12.2) 
        //   '02’ – Error in data length field 
        //   '03’ – Error in data field tag 
        //   '04’ – Invalid data field value 
        //   '05’ - Missing data field 
        SpecialCaseAuthorization = 0xD1011,// (1 Char)   ‘0’ – No 
        //   ’1’ - Yes (special case authorization, for example 
        //  a card with a good leading BIN was swiped but not 
        //  found in the database) 
        ClessTransactionOutcome = 0xD1012,
        /// <summary>
        /// Values 0xD1015 and 0xD1016 are not defined here.
        /// </summary>
        ClessProfileUsed = 0xD1013,
        CardPaymentTypeDefault = 0xD1014,//Character(1) ‘F’ – Force Manual entry
        /// <summary>
        /// The three fallback tags hold raw magnetic stripe track data used when chip reading falls
        /// back to swipe.
        /// </summary>
        MSD_TRACK1_FALLBACK = 0xD1017,//Track 1 Data
        MSD_TRACK2_FALLBACK = 0xD1018,//Track 2 Data
        MSD_TRACK3_FALLBACK = 0xD1019,//Track 3 Data
        /// <summary>
        /// Set to '1' when the card fell back from EMV to magnetic stripe, matching the fallback
        /// track tags.
        /// </summary>
        FallbackToMSDStatus = 0xD101A,//Character(1) “0” – normale magstripe (MSD) 
        // “1” – Fallback from EMV to MSD 
        CardPaymentType = 0xD9000,   //Character (1)   ‘C’ – Contact (Chip) 
        //   ‘S’ – Swiped (Magnetic Stripe) 
        //   ‘K’ – Keyed (Manually entered) 
        //   ‘F’ – FSR (File Swipe Read) 
        CardEntryMode = 0xD9001      //Character (1)    ‘C’ – Contact 
        //   ‘T’ – Contactless (touch) 
        //   ‘S’ – Magnetic Stripe 
        //   ‘K’ – Keyed 

    }
}
