using RENBEREN.Device.Comm;

namespace RENBEREN.Device.Terminal.Telium.RBA
{
    /// <summary>
    /// Control bytes and the whole framed messages that are sent as they are. TEML_14_1 alone is
    /// an unframed prefix, framed after the checksum is appended.
    /// </summary>
    public static class RBAProtocolConst
    {
        private const char FS = (char)28;

        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const char ETX_03 = (char)ETX;
        public const byte ACK = 0x06;
        public const byte NAK_21 = 0x15;
        public static readonly byte[] ACK_06 = new byte[] { ACK };

        public static readonly byte[] OFFLINE = MessageBuilder.BuildMessage("00.0000");
        public static readonly byte[] ONLINE = MessageBuilder.BuildMessage("01.00000000");
        public static readonly byte[] MSG_07 = MessageBuilder.BuildMessage("07.");
        public static readonly byte[] CLR_15 = MessageBuilder.BuildMessage("15.0");
        public static readonly byte[] REBOOT = MessageBuilder.BuildMessage("97.");
        public static readonly byte[] MSG_23_DEF = MessageBuilder.Buildx17Message(new System.Collections.Generic.Dictionary<string, string>());
        public static readonly byte[] ENABLE_PINENTRY = MessageBuilder.BuildMessage("31.");

        /// <summary>
        /// 29.x get variable: KSN, signature block count and signature block 0.
        /// </summary>
        public static readonly byte[] CHECK_KEYS = MessageBuilder.BuildMessage("29.00000810");
        public static readonly byte[] MSG_GET_SIG_DATA = MessageBuilder.BuildMessage("29.00000712");
        public static readonly byte[] MSG_GET_SIG_BLOCK_0 = MessageBuilder.BuildMessage("29.00000700");

        /// <summary>
        /// Identify reply of the iSC250 with RBA 14.04, the same bytes the simulator holds.
        /// </summary>
        public static readonly byte[] RESP_07_RBA144 = RbaSimulator.RESP_07;

        /// <summary>
        /// 60.x configuration writes "60.group FS index FS value", 61.x reads "61.group FS index".
        /// Signature capture asks for the 3-byte ASCII format that SignatureDecoder reads.
        /// </summary>
        public static readonly byte[] CFG_SIGNATURECAPTURE = ConfigWrite("9", "1", DeviceConst.SIGFORMAT_3BYTEASCII.ToString());
        public static readonly byte[] CFG_8 = ConfigWrite("8", "1", "1");
        public static readonly byte[] CFG_13_14 = ConfigWrite("13", "14", "1");
        public static readonly byte[] CFG_13_11 = ConfigWrite("13", "11", "0");
        public static readonly byte[] CFG_19_9 = ConfigWrite("19", "9", "1");
        public static readonly byte[] CFG_19 = ConfigWrite("19", "1", "1");
        public static readonly byte[] CFG_21 = ConfigWrite("21", "1", "1");
        public static readonly byte[] CFG_7_10 = MessageBuilder.BuildMessage("61.7" + FS + "10");
        public static readonly byte[] CFG_3_1 = MessageBuilder.BuildMessage("61.3" + FS + "1");
        public static readonly byte[] READ_14_1 = MessageBuilder.BuildMessage("61.14" + FS + "1");
        public static readonly byte[] TEML_14_1 = System.Text.Encoding.ASCII.GetBytes("60.14" + FS + "1" + FS);

        /// <summary>
        /// 33.xx EMV flow messages.
        /// </summary>
        public static readonly byte[] MSG_EMV_INIT = MessageBuilder.BuildMessage("33.00.0000");
        public static readonly byte[] EMV_SUSPEND = MessageBuilder.BuildMessage("33.09.0000");
        public static readonly byte[] EMV_RESUME = MessageBuilder.BuildMessage("33.10.0000");
        public static readonly byte[] EMV_SYNC = MessageBuilder.BuildMessage("33.11.0000");

        /// <summary>
        /// 33.07 replies for the US common debit AIDs, keeping (CVM_) or bypassing (NO_CVM_)
        /// cardholder verification.
        /// </summary>
        public static readonly byte[] CVM_USCDBTAID_DS = MessageBuilder.BuildUsDebitAidPacket(DeviceConst.US_DEBIT_AID_DS, false);
        public static readonly byte[] CVM_USCDBTAID_DNA = MessageBuilder.BuildUsDebitAidPacket(DeviceConst.US_DEBIT_AID_DNA, false);
        public static readonly byte[] CVM_USCDBTAID_VI = MessageBuilder.BuildUsDebitAidPacket(DeviceConst.US_DEBIT_AID_VI, false);
        public static readonly byte[] CVM_USCDBTAID_MC = MessageBuilder.BuildUsDebitAidPacket(DeviceConst.US_DEBIT_AID_MC, false);
        public static readonly byte[] NO_CVM_USCDBTAID_DS = MessageBuilder.BuildCvmBypassPacket(DeviceConst.US_DEBIT_AID_DS);
        public static readonly byte[] NO_CVM_USCDBTAID_DNA = MessageBuilder.BuildCvmBypassPacket(DeviceConst.US_DEBIT_AID_DNA);
        public static readonly byte[] NO_CVM_USCDBTAID_VI = MessageBuilder.BuildCvmBypassPacket(DeviceConst.US_DEBIT_AID_VI);
        public static readonly byte[] NO_CVM_USCDBTAID_MC = MessageBuilder.BuildCvmBypassPacket(DeviceConst.US_DEBIT_AID_MC);

        private static byte[] ConfigWrite(string group, string index, string value)
        {
            return MessageBuilder.BuildMessage("60." + group + FS + index + FS + value);
        }
    }
}
