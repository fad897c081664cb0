/*
 * Defines bit masks and codes for EMV byte fields: terminal capabilities, AIP, CVR, TSI, CVM
 * results, AUC and POS entry mode. Most enums name one bit per member, from b8 at 0x80 down to b1
 * at 0x01, so a received byte is tested by masking it with a member. CVRByte1, CVRByte2,
 * CVMResultsByte1, CVMResultsByte3 and PosEntryMode hold whole codes instead.
 */
using System;

namespace RENBEREN.Device.Data
{
    public class EMVTagsEnums
    {
        // Terminal Capabilities Bit Definitions

        [Flags]
        public enum TerminalCapabilitiesByte1
        {
            /// <summary>
            /// Example: a first byte of 0xE0 sets MANUAL_KEY_ENTRY, MAGNETIC_STRIPE and
            /// IC_WITH_CONTACT, and (b &amp; (int)IC_WITH_CONTACT) != 0 is true for it.
            /// </summary>
            MANUAL_KEY_ENTRY = 0x80,
            MAGNETIC_STRIPE = 0x40,
            IC_WITH_CONTACT = 0x20,
            RFU_B5 = 0x10,
            RFU_B4 = 0x08,
            RFU_B3 = 0x04,
            RFU_B2 = 0x02,
            RFU_B1 = 0x01
        }

        [Flags]
        public enum TerminalCapabilitiesByte2
        {
            /// <summary>
            /// A byte of 0xE8 combines PLAINTEXT_PIN_FOR_ICC_VERIFICATION,
            /// ENCIPHERED_PIN_FOR_ONLINE_VERIFICATION, SIGNATURE and NO_CVM.
            /// </summary>
            PLAINTEXT_PIN_FOR_ICC_VERIFICATION = 0x80,
            ENCIPHERED_PIN_FOR_ONLINE_VERIFICATION = 0x40,
            SIGNATURE = 0x20,
            ENCIPHERED_PIN_FOR_OFFLINE_VERIFICATION = 0x10,
            NO_CVM = 0x08,
            RFU_B3 = 0x04,
            RFU_B2 = 0x02,
            RFU_B1 = 0x01
        }

        [Flags]
        public enum TerminalCapabilitiesByte3
        {
            /// <summary>
            /// A byte of 0xC8 sets STATIC_DATA_AUTHENTICATION, DYNAMIC_DATA_AUTHENTICATION and
            /// COMBINED_DDA_AC_SUPPORTED.
            /// </summary>
            STATIC_DATA_AUTHENTICATION = 0x80,
            DYNAMIC_DATA_AUTHENTICATION = 0x40,
            CARD_CAPTURE = 0x20,
            RFU_B5 = 0x10,
            COMBINED_DDA_AC_SUPPORTED = 0x08,
            RFU_B3 = 0x04,
            RFU_B2 = 0x02,
            RFU_B1 = 0x01
        }

        // AIP Bit Definition
        [Flags]
        public enum AIP
        {
            /// <summary>
            /// OR-ing every member gives 0x7D; bits 0x80 and 0x02 have no name here.
            /// </summary>
            SDA_SUPPORTED = 0x40,
            DDA_SUPPORTED = 0x20,
            CARDHOLDER_VERIFICATION_IS_SUPPORTED = 0x10,
            TERMINAL_RISK_MANAGEMENT_IS_TO_BE_PERFORMED = 0x08,
            ISSUER_AUTHENTICATION_IS_SUPPORTED = 0x04,
            CDA_SUPPORTED = 0x01
        }

        // CVR Bit Definition
        [Flags]
        public enum CVRByte1
        {
            /// <summary>
            /// Members below 0x20 are whole codes rather than single bits. For example, 0x03 names
            /// one combined method even though it equals 0x01 | 0x02 numerically, so equality tells
            /// these codes apart.
            /// </summary>
            RFU_B8 = 0x80,
            FAIL_CVM_PROCESSING = 0x00,
            PLAINTEXT_PIN_VERIFICATION_PERFORMED_BY_ICC = 0x01,
            ENCIPHERED_PIN_VERIFIED_ONLINE = 0x02,
            PLAINTEXT_PIN_PERFORMED_BY_ICC_AND_SIGNATURE = 0x03,
            ENCIPHERED_PIN_VERIFICATION_PERFORMED_BY_ICC = 0x04,
            ENCIPHERED_PIN_VERIFICATION_PERFORMED_BY_ICC_AND_SIGNATURE = 0x05,
            SIGNATURE = 0x1E,
            No_CVM = 0x1F,
            RFU_B6 = 0x20,
            RFU_B65 = 0x30
        }

        [Flags]
        public enum CVRByte2
        {
            /// <summary>
            /// Codes run from 0x00 to 0x09; ALWAYS is 0, which is also what a zero byte reads as.
            /// </summary>
            ALWAYS = 0x00,
            IF_UNATTENDED_CASH = 0x01,
            IF_NOT_UNATTENDED_NOT_MANUAL_NOT_PURCHASE_WITH_CASHBACK = 0x02,
            IF_TERMINAL_SUPPORTS_CVM = 0x03,
            IF_MANUAL_CASH = 0x04,
            IF_PURCHASE_WITH_CASHBACK = 0x05,
            IF_TRANSACTION_IN_APP_CURRENCY_VALUE_UNDER_X = 0x06,
            IF_TRANSACTION_IN_APP_CURRENCY_VALUE_OVER_X = 0x07,
            IF_TRANSACTION_IN_APP_CURRENCY_VALUE_UNDER_Y = 0x08,
            IF_TRANSACTION_IN_APP_CURRENCY_VALUE_OVER_Y = 0x09
        }

        // Transaction Status Information Byte 1
        [Flags]
        public enum TSI
        {
            /// <summary>
            /// Bits run from RFU_b1 at 0x01 up to OfflineDataAuthenticationPerformed at 0x80; 0x60
            /// means CardRiskManagementPerformed and CardholderVerificationPerformed are both set.
            /// </summary>
            RFU_b1 = 0x01,
            RFU_b2 = 0x02,
            Script_Processing_Performed = 0x04,
            TerminalRiskManagementPerformed = 0x08,
            IssuerAuthenticationPerformed = 0x10,
            CardRiskManagementPerformed = 0x20,
            CardholderVerificationPerformed = 0x40,
            OfflineDataAuthenticationPerformed = 0x80
        }

        // used to indicate the processing performed on the EMV
        [Flags]
        public enum CVMResultsByte1
        {
            /// <summary>
            /// These match the low codes of CVRByte1 value for value, so a byte converts between
            /// the two by number; Fail_CVM is 0.
            /// </summary>
            Fail_CVM = 0x00,
            PlaintextPIN = 0x01,
            EncipheredPINonline = 0x02,
            PlaintextPIN_and_Signature = 0x03,
            EncipheredPINcard = 0x04,
            EncipheredPINcard_and_Signature = 0x05,
            Signature = 0x1E,
            No_CVM = 0x1F
        }

        [Flags]
        public enum CVMResultsByte3
        {
            /// <summary>
            /// Unknown is 0, so a zero byte reads as Unknown.
            /// </summary>
            Unknown = 0x00,
            Failed = 0x01,
            Successful = 0x02
        }

        // Authorization Usage Control
        [Flags]
        public enum AUCByte1
        {
            /// <summary>
            /// A byte of 0x30 sets VALID_FOR_DOMESTIC_GOODS and VALID_FOR_INTERNATIONAL_GOODS.
            /// </summary>
            VALID_FOR_DOMESTIC_CASH = 0x80,
            VALID_FOR_INTERNATIONAL_CASH = 0x40,
            VALID_FOR_DOMESTIC_GOODS = 0x20,
            VALID_FOR_INTERNATIONAL_GOODS = 0x10,
            VALID_FOR_DOMESTIC_SERVICES = 0x08,
            VALID_FOR_INTERNATIONAL_SERVICES = 0x04,
            VALID_FOR_ATMS = 0x02,
            VALID_FOR_TERMINALS_OTHER_THAN_ATMS = 0x01
        }

        [Flags]
        public enum AUCByte2
        {
            /// <summary>
            /// Only the top two bits are named; 0xC0 allows both domestic and international
            /// cashback.
            /// </summary>
            DOMESTIC_CASHBACK_ALLOWED = 0x80,
            INTERNATIONAL_CASHBACK_ALLOWED = 0x40,
            RFU_B6 = 0x20,
            RFU_B5 = 0x10,
            RFU_B4 = 0x08,
            RFU_B3 = 0x04,
            RFU_B2 = 0x02,
            RFU_B1 = 0x01
        }

        // POS Entry Mode actual data received
        [Flags]
        public enum PosEntryMode
        {
            /// <summary>
            /// Each value is one whole mode code, compared as a whole: 0x05 is
            /// ICC_IntegratedChipCard1 and 0x91 is ProximityPaymentUsingMSD.
            /// </summary>
            Manual = 0x01,
            MSR_MagneticStripeReader = 0x02,
            BarCode = 0x03,
            OCR_OpticalCharacterRecognition = 0x04,
            ICC_IntegratedChipCard1 = 0x05,
            ProximityPaymentUsingICCdata = 0x07,
            ICCFallbackToMSR = 0x80,
            ElectronicCommerce = 0x81,
            CompleteContentsOfMagneticStripe_Track2_ReadandChecked = 0x90,
            ProximityPaymentUsingMSD = 0x91
        }
    }
}
