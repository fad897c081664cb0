/*
 * Lists codes used in EMV exchanges: character-coded values for transaction type, PIN and
 * signature flags, account and payment type, confirmation results and contactless outcomes. It
 * also holds numeric authorization codes and language names.
 */
namespace RENBEREN.Device.Data
{
    public class IngenicoEmvTags
    {
        public enum ErrorResponseCode
        {
            /// <summary>
            /// These have no explicit values, so they take 0 to 13 in declared order, with ARRT at
            /// 0 and UITMO at 13; reordering shifts every value after the move.
            /// </summary>
            ARRT,
            AARSF,
            CABLK,
            CAN,
            CDIV,
            CDIVN,
            CEXP,
            CNSUP,
            CRPRE,
            CRSF,
            FATAL,
            T2CF,
            TPSF,
            UITMO
        }

        public enum TransactionType
        {
            Purchase = 0x30,
            Refund = 0x31
        }

        public enum PinEntryRequired
        {
            /// <summary>
            /// 0x30 and 0x31 are the characters '0' and '1', used here and in the next two enums
            /// for no and yes, with 0x55 when the data is unavailable.
            /// </summary>
            NotRequired = 0x30,
            Required = 0x31,
            ERROR_DATA_UNAVAILABLE = 0x55
        }

        public enum PinEntrySuccessful
        {
            NotSuccessful = 0x30,
            Successful = 0x31,
            ERROR_DATA_UNAVAILABLE = 0x55
        }

        public enum SignatureRequired
        {
            NotRequired = 0x30,
            Required = 0x31,
            ERROR_DATA_UNAVAILABLE = 0x55
        }

        public enum InteracAccountType
        {
            Chequing = 0x30,
            Savings = 0x31
        }

        public enum ConfirmationResponseCode
        {
            /// <summary>
            /// Same values as IngenicoEnums.ConfirmationResponseCode, where the last member is
            /// named Fallback, so the two convert by value.
            /// </summary>
            Approve = 0x41,
            Decline = 0x44,
            Completed = 0x43,
            Error = 0x45,
            FALLBACK_TO_MSR = 0x46
        }

        //Implementation Specific Tags

        public enum CardEntryMode
        {
            CHIP_ENTRY = 0x43,
            CLESS_EMV_ENTRY = 0x44
        }


        public enum FallbackToMSDStatus
        {
            FLBKOK = 0x00,
            FLBKERR = 0x01
        }


        public enum ClessProfileUsed
        {
            EMVInterface = 0x45,

            MSDInterface = 0x4D
        }


        public enum ClessTransactionOutcome
        {
            OFFLINE_APPROVED = 0x01,
            ONLINE_APPROVED = 0x02,
            ONLINE_REQUESTED = 0x03,
            NORMAL_DECLINE = 0x04,
            USE_CHIP_INTERFACE = 0x05,
            ENTER_PASSCODE_IN_MOBILE_AND_RETAP = 0x06
        }

        public enum SpecialCaseAuthorization
        {
            /// <summary>
            /// Plain numbers rather than characters, with gaps: 0, 1, 5, 10 and 55.
            /// </summary>
            Approved = 0,
            VoiceReferral = 1,
            Declined = 5,
            PartialAuth = 10,
            BadPIN = 55
        }

        public enum ECRResponseAvailable
        {
            HOST_RESP_NOT_AVAILABLE = 0x30,
            HOST_RESP_AVAILABLE = 0x31
        }

        public enum CardPaymentType
        {
            /// <summary>
            /// CardPaymentTypeDefault repeats these values, so a cast through int maps Debit to
            /// Debit and Credit to Credit.
            /// </summary>
            Debit = 0x41,
            Credit = 0x42
        }

        public enum CardPaymentTypeDefault
        {
            Debit = 0x41,
            Credit = 0x42
        }

        public enum UserLanguage
        {
            /// <summary>
            /// en is 0, fr is 1 and es is 2, by declaration order.
            /// </summary>
            en,
            fr,
            es
        }
    }
}
