namespace RENBEREN.Device.Data
{
    public class IngenicoEnums
    {
        /// <summary>
        /// Ordinals 0 and 1 by position.
        /// </summary>
        public enum SystemResponseCode
        {
            /// <summary>
            ///      USB device arrived to host
            /// </summary>
            UsbArrived,
            /// <summary>
            ///    USB device removed from host
            /// </summary>
            UsbRemoved,
        }

        /// <summary>
        /// Numbering has gaps: InvalidForm is 1, then 6, 8 and 9.
        /// </summary>
        public enum DisplayResponseCode
        {
            /// <summary>
            ///    operation was successful
            /// </summary>
            Successful,
            /// <summary>
            ///    The Form element ID is invalid
            /// </summary>
            InvalidForm,
            /// <summary>
            ///    no prompt associated with Prompt ID
            /// </summary>
            InvalidPrompt = 6,
            /// <summary>
            ///    prompt timeout
            /// </summary>
            Timeout = 8,
            /// <summary>
            ///    prompt declined
            /// </summary>
            Declined = 9
        }

        public enum GetVariableResponseCode
        {
            /// <summary>
            /// Starts at 2, so Error is 3, InsufficientMemory 4, InvalidId 5; a value of 0 matches
            /// no member.
            /// </summary>
            Successful = 2,
            Error,
            InsufficientMemory,
            InvalidId,
            NoData = 6,
            NotSupported = 9
        }

        public enum CardDataSource
        {
            /// <summary>
            ///    contactless
            /// </summary>
            Contactless = 0x43,
            /// <summary>
            ///    keyed entry
            /// </summary>
            ManualEntry = 0x48,
            /// <summary>
            ///    card swiped 
            /// </summary>
            MSR = 0x4D,
            /// <summary>
            ///    chip card inserted 
            /// </summary>
            Chip = 0x53
        }

        /// <summary>
        /// Members without an explicit value count 0 to 6, then 0x58 and 0x63 stand apart.
        /// </summary>
        public enum CardReadResponseCode
        {
            GoodRead,
            BadRead,
            Cancelled,
            ButtonPressed,
            InvalidPrompt,
            EncryptionFailed,
            Declined,
            ChipEnabledCardSwiped = 0x58,
            DAMAGED_CARD = 0x63
        }

        /// <summary>
        /// Values count 0 to 7 by position, so reordering changes the codes read from the device.
        /// </summary>
        public enum PINEntryResponseCode
        {
            /// <summary>
            ///    operation was successful. all other values are errors
            /// </summary>
            PinEntered,
            Cancelled,
            /// <summary>
            ///    PIN length is outside the allowed range
            /// </summary>
            InvalidLength,
            /// <summary>
            ///    data entered outside the allowed range
            /// </summary>
            InvalidIndex,
            /// <summary>
            ///    use of PIN bypass key when not allowed by the application. 
            /// </summary>
            PinKeyPressed,
            /// <summary>
            ///    no prompt associated with Prompt ID 
            /// </summary>
            InvalidPrompt,
            /// <summary>
            ///    invalid primary account number
            /// </summary>
            PanNotValid,
            RequestDeclined
        }

        public enum SignatureResponseCode
        {
            EnterPressed,
            CancelPressed,
            ButtonPressed,
            /// <summary>
            /// EnterPressed to ButtonPressed are 0 to 2, Error 5, InvalidPrompt 6, SaveStateError
            /// 9, UndefinedError 10.
            /// </summary>
            Error = 0x5,
            InvalidPrompt,
            SaveStateError = 0x9,
            UndefinedError
        }    

        public enum ConfirmationResponseCode
        {
            Approve = 0x41,
            Decline = 0x44,
            Completed = 0x43,
            Error = 0x45,
            Fallback = 0x46
        }

        public enum ErrorType
        {
            CardReadResponseCode,
            x
        }

        public enum  EMVTransactionResponseCode
        {
            OK,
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
            INVALID_CMD_TYPE,
            /// <summary>
            /// Codes 0 to 12 match EMVStatus.StatusCode; 990 and 991 are card events outside that
            /// range.
            /// </summary>
            CARD_REMOVED = 990,
            CARD_INSERTED
        }
    }
}
