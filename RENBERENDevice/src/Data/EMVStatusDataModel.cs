/*
 * Holds one parsed EMV status as plain internal fields, so only code in the same assembly fills
 * and reads them. It has four ints and a run of chars, most named after the EMVStatus enum they
 * pair with.
 */
namespace RENBEREN.Device.Data
{
    /// <summary>
    /// Raw parsed EMV status. The char fields hold the characters defined by the matching enums in
    /// EMVStatus, and the int fields the StatusCode, PacketType and TransactionCode values.
    /// </summary>
    public class EMVStatusDataModel
    {
        /// <summary>
        /// Defaults to 0 until set, and 0 reads as StatusCode.OK, so a model that was never filled
        /// looks successful.
        /// </summary>
        internal int statusCode;

        internal int packetNumber;

        /// <summary>
        /// A default of 0 reads as PacketType.FIRST_AND_LAST.
        /// </summary>
        internal int packetType;

        internal int transactionCode;

        /// <summary>
        /// Char fields default to '\0', which matches no member of the EMVStatus enums, so an unset
        /// field can be told apart from the 0x2D initial state.
        /// </summary>
        internal char chipCard;

        internal char emvProcessStatus;

        internal char emvCompletionStatus;

        internal char languageSelectionStatus;

        internal char appSelectionStatus;

        internal char appConfirmationStatus;

        internal char rewardsRequestStatus;

        internal char paymentTypeStatus;

        internal char amountConfirmationStatus;

        internal char lastPinEntryTry;

        internal char offlinePinEntered;

        internal char accountTypeSelected;

        internal char authRequestSent;

        internal char authResponseReceived;

        internal char confirmationResponseSent;

        internal char transactionCancelled;

        internal char cardReadStatus;

        internal char cardLockedStatus;

        internal char errorDetectedStatus;

        internal char prematureCardRemoval;

        internal char cardNotSupported;

        internal char macVerificationStatus;

        internal char postConfirmationWaitStartStatus;

        internal char signatureRequested;

        internal char transPrepResponseSent;

        internal char emvFlowSuspended;

        internal char onlinePinEntered;

        internal char EmvState;

        internal char clessTransactionStarted;

        internal char clessErrorFlag;

        internal char emvCashbackStatus;

        internal char clessStatus;

        internal char clessError;
    }
}
