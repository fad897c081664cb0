/*
 * Names the codes that make up an EMV transaction status, one nested enum per status item. Every
 * enum except StatusCode, PacketType and TransactionCode uses ASCII character codes and starts
 * with 0x2D ('-') for the initial or not-yet-happened state. EMVStatusDataModel keeps these items
 * as char fields, so a stored character converts by a cast: for example, (EMVStatus.ChipCard)'I'
 * gives INSERTED. StatusCode, PacketType and TransactionCode instead count up from 0 and match
 * that model's int fields.
 */
namespace RENBEREN.Device.Data
{
    public class EMVStatus
    {
        /// <summary>
        ///     Named Constants for EMV Status Structure
        /// </summary>
        ///
        public enum ChipCard
        {
            /// <summary>
            /// The value is the character code read from the status; a char left at '\0' matches
            /// none of these members.
            /// </summary>
            NOT_INSERTED = 0x2D,
            INSERTED = 0x49,
            REMOVED = 0x52
        }

        public enum EmvProcessStatus
        {
            NOT_STARTED = 0x2D,
            STARTED = 0x53
        }

        public enum EmvCompletionStatus
        {
            NOT_COMPLETED = 0x2D,
            COMPLETED = 0x43,
            /// <summary>
            /// Codes repeat across enums with different meanings: 0x41 is an approval here, but
            /// AUTOMATICALLY_SELECTED in the selection enums below and EMV_STARTED in EmvState. A
            /// character only has meaning together with the field it came from.
            /// </summary>
            COMPLETED_WITH_APPROVAL = 0x41,
            COMPLETED_WITH_DECLINE = 0x44,
            ERROR = 0x45,
            FALLBACK = 0x46
        }

        public enum LanguageSelectionStatus
        {
            NOT_SELECTED = 0x2D,
            MANUALLY_SELECTED = 0x4D,
            AUTOMATICALLY_SELECTED = 0x41
        }

        public enum ApplicationSelectionStatus
        {
            NOT_SELECTED = 0x2D,
            MANUALLY_SELECTED = 0x4D,
            AUTOMATICALLY_SELECTED = 0x41
        }

        public enum ApplicationConfirmationStatus
        {
            NOT_CONFIRMED = 0x2D,
            CONFIRMED = 0x41,
            REJECTED = 0x52
        }

        /// <summary>
        /// RewardsRequestStatus and PaymentTypeStatus share codes: 0x52 once the request arrives
        /// and 0x53 after the reply goes out.
        /// </summary>
        public enum RewardsRequestStatus
        {
            NOT_RECEIVED = 0x2D,
            RECEIVED = 0x52,
            RESPONSE_SENT = 0x53
        }

        public enum PaymentTypeStatus
        {
            NOT_REQUESTED = 0x2D,
            REQUESTED = 0x52,
            RESPONSE_SENT = 0x53
        }

        public enum AmountConfirmationStatus
        {
            NOT_CONFIRMED = 0x2D,
            ACCEPTED = 0x41,
            REJECTED = 0x52
        }

        /// <summary>
        /// Only two states: 0x4C on the last PIN attempt, 0x2D otherwise.
        /// </summary>
        public enum LastPinEntryTry
        {
            NOT_LAST_PIN_TRY = 0x2D,
            LAST_PIN_TRY = 0x4C
        }

        public enum OfflinePinEntered
        {
            OFFLINE_PIN_NOT_ENTERED = 0x2D,
            OFFLINE_PIN_ENTERED = 0x50,
            PIN_BYPASSED = 0x42
        }

        public enum AccountTypeSelected
        {
            NOT_SELECTED = 0x2D,
            CHECKING_ACCOUNT_SELECTED = 0x43,
            SAVINGS_ACCOUNT_SELECTED = 0x53
        }

        /// <summary>
        /// AuthRequestSent, ConfirmationResponseSent and TransPrepResponseSent follow one pattern:
        /// 0x53 sent, 0x46 failed to send, 0x2D not sent.
        /// </summary>
        public enum AuthRequestSent
        {
            AUTH_REQ_NOT_SENT = 0x2D,
            AUTH_REQ_SENT = 0x53,
            AUTH_REQ_FAILED_TO_SEND = 0x46
        }

        public enum AuthResponseReceived
        {
            AUTH_RESP_NOT_RECEIVED = 0x2D,
            AUTH_RESP_RECEIVED = 0x52,
            AUTH_RESP_TO_INTERNAL = 0x54,
            POSAPP_INDICATION_HOST_UNAVAILABLE_DOWN_TO = 0x48
        }

        public enum ConfirmationResponseSent
        {
            CONFIRM_RESP_NOT_SENT = 0x2D,
            CONFIRM_RESP_SENT = 0x53,
            CONFIRM_RESP_FAILED_SEND = 0x46
        }

        public enum TransactionCancelled
        {
            TRANSACTION_NOT_CANCELLED = 0x2D,
            TRANSACTION_CANCELLED = 0x43
        }

        public enum CardReadStatus
        {
            CARD_DATA_NOT_INVALID_OR_NOT_IS_DETECTED = 0x2D,
            CARD_DATA_INVALID_FALLBACK_ALLOWED = 0x49,
            CARD_DATA_INVALID_FALLBACK_NOT_ALLOWED = 0x4E
        }

        public enum CardLockedStatus
        {
            CARD_OR_APP_BLOCKED_NOT_DETECTED = 0x2D,
            CARD_OR_APP_BLOCKED = 0x42
        }

        public enum ErrorDetectedStatus
        {
            NO_FATAL_ERROR_DETECTED = 0x2D,
            FATAL_ERROR_DETECTED = 0x46,
            TR2DATA_CONSISTENCY_FAILED = 0x4B,
            UI_TO = 0x4F,
            EMV_CARD_APP_EXPIRED = 0x58,
            CASHBACK_ERROR = 0x43,
            CB_REQ_B4PIN_PINBYPASSED = 0x42
        }

        public enum PrematureCardRemoval
        {
            PREMATURE_CARD_REMOVAL_NOT_DETECTED = 0x2D,
            PREMATURE_CARD_REMOVAL_DETECTED = 0x52
        }

        public enum CardNotSupported
        {
            NO_STATUS_AVAILABLE = 0x2D,
            CARD_NOT_SUPPORTED = 0x4E
        }

        /// <summary>
        /// 0x50 is passed and 0x46 is failed; 0x2D means no verification was done, which is
        /// distinct from a failure.
        /// </summary>
        public enum MacVerificationStatus
        {
            MAC_VERIFICATION_NOT_PERFORMED = 0x2D,
            MAC_VERIFICATION_PASSED = 0x50,
            MAC_VERIFICATION_FAILED = 0x46
        }

        public enum PostConfirmWaitStartStatus
        {
            POST_CONFIRM_WAIT_NOT_STARTED = 0x2D,
            POST_CONFIRM_WAIT_STARTED = 0x53
        }

        public enum SignatureRequested
        {
            NO_SIGNATURE_REQUESTED = 0x2D,
            SIGNATURE_REQUESTED = 0x53,
            SIGNATURE_REQUEST_COMPLETED = 0x45,
            PAPER_SIGNATURE_REQUESTED = 0x52
        }

        public enum TransPrepResponseSent
        {
            TRANS_PREP_RESPONSE_NOT_SENT = 0x2D,
            TRANS_PREP_RESPONSE_SENT = 0x53,
            TRANS_PREP_RESPONSE_FAILED_SEND = 0x46
        }

        /// <summary>
        /// Unlike most enums here, these use the digit characters: 0x31 means suspended and 0x30
        /// means resumed.
        /// </summary>
        public enum EmvFlowSuspended
        {
            EMV_FLOW_SUSPEND_OPERATION_NOT_OCCURRED = 0x2D,
            EMV_FLOW_SUSPENDED = 0x31,
            EMV_FLOW_RESUMED = 0x30
        }

        public enum OnlinePinRequested
        {
            INIT_STATE_START_OF_EMV_TRANS = 0x2D,
            /// <summary>
            ///     emv online pin is requested
            /// </summary>
            ONLINE_PIN_ENTRY_REQUESTED = 0x52,
            /// <summary>
            ///    invalid pin-entry
            /// </summary>
            ONLINE_PIN_CANCELLED_INVALID_PIN = 0x43,
            /// <summary>
            ///   pin accepted, valid pin-entry
            /// </summary>
            ONLINE_PIN_ACCEPTED = 0x41,
            /// <summary>
            ///   pin bypassed
            /// </summary>
            ONLINE_PIN_BYPASSED = 0x42
        }

        /// <summary>
        /// The states are consecutive characters from 0x41 to 0x53 in declared order, so comparing
        /// two values numerically shows which comes later in this list; 0x2D sorts below all of
        /// them.
        /// </summary>
        public enum EmvState
        {
            EMV_TRANSACTION_NOT_STARTED = 0x2D,
            EMV_STARTED = 0x41,
            SELECT_LANG = 0x42,
            SELECT_AID = 0x43,
            CONFIRM_AID = 0x44,
            APP_FINAL_SELECT = 0x45,
            GET_AMOUNT_APP_SELECT = 0x46,
            SET_PROPTAGS_APP_SELECT = 0x47,
            READ_APP_DATA_PAN_READY = 0x48,
            SET_PAYMENT_TYPE = 0x49,
            GET_CASHBACK_AMOUNT = 0x4A,
            READ_APP_DATA_CHNG_AMT = 0x4B,
            AMOUNT_CONFIRMATION = 0x4C,
            ACCOUNT_SELECTION = 0x4D,
            OFFLINE_PIN_ENTRY = 0x4E,
            ONLINE_PIN_ENTRY = 0x4F,
            LAST_TRANS_DATA_REQ = 0x50,
            TERMINAL_ACTION_ANALYSIS = 0x51,
            ONLINE_AUTH_IN_PROGRESS = 0x52,
            EMV_STOP = 0x53
        }

        public enum EmvCashbackStatus
        {
            INIT_STATE_START = 0x2D,
            CASHBACK_REQUESTED = 0x52,
            CASHBACK_ACCEPTED = 0x43
        }

        /// <summary>
        /// ClessTransactionStarted and ClessStatus use 0x30 and 0x31 in opposite senses: here 0x31
        /// is started, while in ClessStatus 0x30 is started. A character must be cast with the enum
        /// that matches its field.
        /// </summary>
        public enum ClessTransactionStarted
        {
            INIT_STATE_START = 0x2D,
            CLESS_TRANS_STOPPED = 0x30,
            CLESS_TRANS_STARTED = 0x31
        }

        /// <summary>
        /// Same codes as ClessError below: 0x43 for a collision and 0x52 for a retap.
        /// </summary>
        public enum ClessErrorFlag
        {
            INIT_STATE_START = 0x2D,
            CLESS_TRANS_COLLISION_DETECTED = 0x43,
            CLESS_TRANS_RETAP_REQUIRED = 0x52
        }

        public enum ClessStatus
        {
            CLESS_TRANS_NOT_STARTED = 0x2D,
            CLESS_TRANS_STARTED = 0x30,
            CLESS_TRANS_STOPPED = 0x31
        }

        public enum ClessError
        {
            NO_CLESS_ERROR = 0x2D,
            COLLISION_DETECTED = 0x43,
            RETAP_REQUIRED = 0x52
        }

        /// <summary>
        /// Implicit values count from 0, so OK is 0, FAIL is 1 and so on up to INVALID_CMD_TYPE at
        /// 12; these are ints, not characters, and match statusCode in EMVStatusDataModel.
        /// </summary>
        public enum StatusCode
        {
            OK = 0,
            FAIL,
            INVALID_PACKET_NUMBER_FOR_TYPE,
            INVALID_MSG_HEADER,
            UPDATE_LIST_FAIL,
            SUSPEND_LIST_FAIL,
            UPDATE_TIMER_FAIL,
            TAG_LIST_FAIL,
            INVALID_TARGET,
            INVALID_LOAD_SRC,
            INVALID_FILENAME,
            FILE_NOT_FOUND,
            INVALID_CMD_TYPE
        }

        /// <summary>
        /// FIRST_AND_LAST is 0 and LAST_PACKET is 3; the value sits in the int packetType field.
        /// </summary>
        public enum PacketType
        {
            FIRST_AND_LAST = 0,
            FIRST_OF_MULTIPLE,
            MORE_LEFT,
            LAST_PACKET
        }

        /// <summary>
        /// SALE is 0 and REFUND is 1, read from the int transactionCode field.
        /// </summary>
        public enum TransactionCode
        {
            SALE = 0,
            REFUND
        }
    }
}
