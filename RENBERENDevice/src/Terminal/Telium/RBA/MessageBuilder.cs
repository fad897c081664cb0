using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using log4net;

namespace RENBEREN.Device.Terminal.Telium.RBA
{
    /// <summary>
    /// Builds framed terminal messages: STX, the "NN.payload" text, ETX and an LRC that is the XOR
    /// of every byte after STX up to and including ETX.
    /// </summary>
    public static class MessageBuilder
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageBuilder));
        private const char FS = (char)28;

        public static byte[] BuildMessage(string text)
        {
            return BuildMessage(Encoding.ASCII.GetBytes(text));
        }

        public static byte[] BuildMessage(byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 3];
            frame[0] = RBAProtocolConst.STX;
            Buffer.BlockCopy(payload, 0, frame, 1, payload.Length);
            frame[payload.Length + 1] = RBAProtocolConst.ETX;
            byte lrc = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                lrc ^= frame[i];
            }
            frame[frame.Length - 1] = lrc;
            return frame;
        }

        /// <summary>
        /// 23.x card read request (0x17 = 23): prompt, form (empty for the terminal's own card
        /// form) and the enabled readers, e.g. "MS". Amount and transaction type are sent later by
        /// the 13.x and 14.x messages of the EMV flow, so they are not part of this message.
        /// </summary>
        public static byte[] Buildx17Message(Dictionary<string, string> data)
        {
            StringBuilder builder = new StringBuilder("23.");
            builder.Append(data.ContainsKey("Prompt") ? data["Prompt"] : "").Append(FS);
            builder.Append(FS);
            builder.Append(data.ContainsKey("Readers") ? data["Readers"] : "MSC");
            Log.Debug(builder.ToString());
            return BuildMessage(builder.ToString());
        }

        /// <summary>
        /// id 13 = amount in cents, 14 = transaction type, 4 = payment type (credit), 3304 = EMV
        /// authorization response carrying the host's tag 8A.
        /// </summary>
        public static byte[] BuildEMVMessage(int id, Dictionary<string, string> data)
        {
            switch (id)
            {
                case 13:
                    decimal amount = data.ContainsKey("amount") ? decimal.Parse(data["amount"], CultureInfo.InvariantCulture) : 0;
                    return BuildMessage("13." + ((long)(amount * 100)).ToString(CultureInfo.InvariantCulture));
                case 14:
                    return BuildMessage("14." + TransactionTypeCode(data.ContainsKey("transactionType") ? data["transactionType"] : ""));
                case 4:
                    return BuildMessage("04.0B");
                case 3304:
                    return BuildMessage("33.04.0000" + FS + Tag("8A", 'a', data["8A"]));
                default:
                    throw new ArgumentOutOfRangeException("id", id, "No EMV message with this id");
            }
        }

        /// <summary>
        /// Shows one text line on the prompt line of the current form.
        /// </summary>
        public static byte[] BuildDisplayMessage(string line)
        {
            return BuildMessage("24." + FS + "TPROMPTLINE1," + line);
        }

        /// <summary>
        /// 33.07 reply for an AID that gets no cardholder verification.
        /// </summary>
        public static byte[] BuildCvmBypassPacket(string aid)
        {
            return BuildUsDebitAidPacket(aid, true);
        }

        /// <summary>
        /// 33.07 reply naming the AID (tag 84) and the terminal capabilities (tag 9F33) to use:
        /// with bypass the CVM byte offers "no CVM" only, otherwise PIN, signature and no CVM.
        /// </summary>
        internal static byte[] BuildUsDebitAidPacket(string aid, bool bypass)
        {
            return BuildMessage("33.07.0000" + FS + Tag("84", 'h', aid) + FS + Tag("9F33", 'h', bypass ? "E008C8" : "E0F8C8"));
        }

        /// <summary>
        /// First 62.x file write packet: control (packet type, '8', sequence), file name, FS, data.
        /// </summary>
        public static byte[] Build62HeaderPacket(string fileName, byte[] data, string ctl)
        {
            return Build62(Encoding.ASCII.GetBytes("62." + ctl + fileName + FS), data);
        }

        /// <summary>
        /// Following 62.x file write packet: the 4-digit control, then the data.
        /// </summary>
        public static byte[] Build62Packet(byte[] data, int ctl)
        {
            return Build62(Encoding.ASCII.GetBytes("62." + ctl.ToString("D4")), data);
        }

        private static byte[] Build62(byte[] header, byte[] data)
        {
            byte[] payload = new byte[header.Length + data.Length];
            Buffer.BlockCopy(header, 0, payload, 0, header.Length);
            Buffer.BlockCopy(data, 0, payload, header.Length, data.Length);
            return BuildMessage(payload);
        }

        /// <summary>
        /// EMV tag text "T&lt;tag&gt;:&lt;length&gt;:&lt;h|a&gt;&lt;value&gt;", the length counted
        /// in bytes (two hex digits per byte for 'h').
        /// </summary>
        private static string Tag(string tag, char format, string value)
        {
            int length = format == 'h' ? value.Length / 2 : value.Length;
            return "T" + tag + ":" + length.ToString("D2") + ":" + format + value;
        }

        private static string TransactionTypeCode(string transactionType)
        {
            switch (transactionType.ToUpperInvariant())
            {
                case "VOID":
                    return "02";
                case "RETURN":
                case "REFUND":
                    return "03";
                default:
                    return "01";
            }
        }
    }
}
