using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENBEREN.Device.Data;
using static RENBEREN.Device.Data.DeviceDataContracts;

namespace RENBEREN.Device.Util
{
    /// <summary>
    /// Byte, hex, JSON and WebSocket frame conversions shared by the device SDK and the wrapper.
    /// </summary>
    public static class Conversion
    {
        /// <summary>
        /// EMV tag ids (as MessageParser keys them, without the T/D prefix) and the event keys
        /// that the wrapper reads.
        /// </summary>
        private static readonly Dictionary<string, string> EmvTagKeys = new Dictionary<string, string>
        {
            { "57", "trackData" }, { "5A", "CardPAN" }, { "5F20", "CardHolderName" }, { "5F24", "ExpDate" },
            { "50", "CardType" }, { "9F1E", "serialNumber" }, { "9F35", "terminalType" }, { "99", "pin" },
            { "DFEE12", "KSN" }, { "1003", "confirmationResponseCode" }, { "1010", "errorResponseCode" }
        };

        public static string ByteArrayToHexString(byte[] data, int offset, int len, bool spaced)
        {
            if (data == null)
                return "";
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + len && i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2"));
                if (spaced)
                    sb.Append(' ');
            }
            return sb.ToString();
        }

        public static string ByteArrayToHexString(byte[] data, int len, bool spaced)
        {
            return ByteArrayToHexString(data, 0, len, spaced);
        }

        public static string ByteArrayToHexString(byte[] data, bool spaced)
        {
            return ByteArrayToHexString(data, 0, data == null ? 0 : data.Length, spaced);
        }

        /// <summary>
        /// One char per byte, so string indexes stay byte offsets.
        /// </summary>
        public static string ByteArrayToString(byte[] raw)
        {
            return new string(raw.Select(b => (char)b).ToArray());
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static byte[] StringToByteArray(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static bool ArraysEqual(byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>
        /// Joins the parts in order; missing (null) parts are skipped.
        /// </summary>
        public static byte[] Combine(params byte[][] parts)
        {
            return parts.Where(p => p != null).SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Spreads every 7 bytes of the file over 8 bytes that carry 7 bits each, for the 7-bit
        /// download line.
        /// </summary>
        public static byte[] Convert7bitTo8bit(byte[] file)
        {
            List<byte> output = new List<byte>();
            int acc = 0, bits = 0;
            foreach (byte b in file)
            {
                acc |= b << bits;
                bits += 8;
                while (bits >= 7)
                {
                    output.Add((byte)(acc & 0x7F));
                    acc >>= 7;
                    bits -= 7;
                }
            }
            if (bits > 0)
                output.Add((byte)(acc & 0x7F));
            return output.ToArray();
        }

        public static byte[] FileCRC(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                return md5.ComputeHash(fs);
            }
        }

        public static ErrorInfo ConvertJsonToErrorInfo(string json)
        {
            return JsonConvert.DeserializeObject<ErrorInfo>(json);
        }

        public static string SerializeErrorInfo(ErrorInfo errorInfo)
        {
            return JsonConvert.SerializeObject(errorInfo);
        }

        /// <summary>
        /// Flat JSON object to a dictionary; numbers and other values become their text.
        /// </summary>
        public static Dictionary<string, string> JsonToDictionary(string json)
        {
            return JObject.Parse(json).Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
        }

        /// <summary>
        /// Values are written as they are, without escaping.
        /// </summary>
        public static string StringsDictionaryToJson(Dictionary<string, string> dict)
        {
            return "{" + String.Join(",", dict.Select(kv => "\"" + kv.Key + "\":\"" + kv.Value + "\"")) + "}";
        }

        /******************************************************************
        * function:    SerializeEmvTagsList
        * description: This function serializes the list of EMV tag
        * parameters:  
        *               List<EMVTag> tagslist - list of EMV tag
        * return:	    string	serialized json string 
        ******************************************************************/
        public static string SerializeEmvTagsList(List<EMVTag> tagslist)
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<EMVTag>));
            // A null list serializes as the JSON literal null. An empty list serializes as [].
            ser.WriteObject(stream, tagslist);
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }//--End of function SerializeEmvTagsList

        public static bool IsUsDebitAid(string aid)
        {
            return aid == DeviceConst.US_DEBIT_AID_DS || aid == DeviceConst.US_DEBIT_AID_DNA
                || aid == DeviceConst.US_DEBIT_AID_MC || aid == DeviceConst.US_DEBIT_AID_VI;
        }

        /// <summary>
        /// Names the tags the wrapper reads. The confirmation code A/C gives outcome APPROVED, D
        /// Declined and any other Not approved; 9F34 (CVM results) gives cardVerification 1
        /// offline PIN, 2 signature, 3 online PIN, 4 PIN and signature, 0 none; status 7 names
        /// the AID as USDBTAID.
        /// </summary>
        public static Dictionary<string, string> EMVTagsToDictionary(Dictionary<string, EmvTag> tags, int status)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (KeyValuePair<string, EmvTag> tag in tags)
            {
                if (EmvTagKeys.ContainsKey(tag.Key))
                    dict[EmvTagKeys[tag.Key]] = tag.Value.Value;
            }
            if (dict.ContainsKey("confirmationResponseCode"))
            {
                string code = dict["confirmationResponseCode"];
                dict["outcome"] = (code == "A" || code == "C") ? "APPROVED" : (code == "D" ? "Declined" : "Not approved");
            }
            if (tags.ContainsKey("9F34") && tags["9F34"].Value.Length >= 2)
            {
                int cvm = Convert.ToInt32(tags["9F34"].Value.Substring(0, 2), 16) & 0x3F;
                dict["cardVerification"] = (cvm == 0x01 || cvm == 0x04) ? "1" : cvm == 0x1E ? "2" : cvm == 0x02 ? "3" : (cvm == 0x03 || cvm == 0x05) ? "4" : "0";
            }
            string aid = tags.ContainsKey("84") ? tags["84"].Value : (tags.ContainsKey("4F") ? tags["4F"].Value : null);
            if (status == DeviceConst.EMV_USCDBTAID && aid != null)
            {
                dict[DeviceConst.KEY_US_DBT_AID] = aid;
                dict[DeviceConst.KEY_US_DBT_AID_FLAG] = IsUsDebitAid(aid) ? "1" : "0";
            }
            return dict;
        }

        /// <summary>
        /// 33.01 status: "33.01." then status code (2), packet number (1), packet type (1) and
        /// transaction code (2), then one character per status field in declared order.
        /// </summary>
        public static EMVStatusDataModel ParseEMVStatusObj(byte[] frame)
        {
            string str = ByteArrayToString(frame);
            int start = str.IndexOf("33.01.") + 6;
            int etx = str.IndexOf('\x03', start);
            string s = str.Substring(start, (etx < 0 ? str.Length : etx) - start).PadRight(45, '-');
            EMVStatusDataModel m = new EMVStatusDataModel();
            m.statusCode = int.Parse(s.Substring(0, 2));
            m.packetNumber = s[2] - '0';
            m.packetType = s[3] - '0';
            m.transactionCode = int.Parse(s.Substring(4, 2));
            int i = 6;
            m.chipCard = s[i++]; m.emvProcessStatus = s[i++]; m.emvCompletionStatus = s[i++];
            m.languageSelectionStatus = s[i++]; m.appSelectionStatus = s[i++]; m.appConfirmationStatus = s[i++];
            m.rewardsRequestStatus = s[i++]; m.paymentTypeStatus = s[i++]; m.amountConfirmationStatus = s[i++];
            m.lastPinEntryTry = s[i++]; m.offlinePinEntered = s[i++]; m.accountTypeSelected = s[i++];
            m.authRequestSent = s[i++]; m.authResponseReceived = s[i++]; m.confirmationResponseSent = s[i++];
            m.transactionCancelled = s[i++]; m.cardReadStatus = s[i++]; m.cardLockedStatus = s[i++];
            m.errorDetectedStatus = s[i++]; m.prematureCardRemoval = s[i++]; m.cardNotSupported = s[i++];
            m.macVerificationStatus = s[i++]; m.postConfirmationWaitStartStatus = s[i++]; m.signatureRequested = s[i++];
            m.transPrepResponseSent = s[i++]; m.emvFlowSuspended = s[i++]; m.onlinePinEntered = s[i++];
            m.EmvState = s[i++]; m.clessTransactionStarted = s[i++]; m.clessErrorFlag = s[i++];
            m.emvCashbackStatus = s[i++]; m.clessStatus = s[i++]; m.clessError = s[i++];
            return m;
        }

        /// <summary>
        /// Missing lines come back empty, not null.
        /// </summary>
        public static DisplayText DeserializeDisplayText(string json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DisplayText));
            DisplayText text = (DisplayText)ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            text.line1 = text.line1 ?? ""; text.line2 = text.line2 ?? ""; text.line3 = text.line3 ?? "";
            text.line4 = text.line4 ?? ""; text.line5 = text.line5 ?? "";
            return text;
        }

        /// <summary>
        /// WebSocket frame (RFC 6455) to its payload text, unmasked when the mask bit is set.
        /// </summary>
        public static string Decode(byte[] frame)
        {
            if (frame == null || frame.Length < 2)
                return "";
            bool masked = (frame[1] & 0x80) != 0;
            long len = frame[1] & 0x7F;
            int pos = 2;
            if (len == 126 && frame.Length >= 4)
            {
                len = (frame[2] << 8) | frame[3];
                pos = 4;
            }
            else if (len == 127 && frame.Length >= 10)
            {
                len = 0;
                for (int i = 2; i < 10; i++)
                    len = (len << 8) | frame[i];
                pos = 10;
            }
            int maskPos = pos;
            if (masked)
                pos += 4;
            int count = (int)Math.Max(0, Math.Min(len, frame.Length - pos));
            byte[] payload = new byte[count];
            for (int i = 0; i < count; i++)
                payload[i] = masked ? (byte)(frame[pos + i] ^ frame[maskPos + i % 4]) : frame[pos + i];
            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// Text to one unmasked, final WebSocket text frame (RFC 6455).
        /// </summary>
        public static byte[] EncodeMessageToSend(this string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            List<byte> frame = new List<byte> { 0x81 };
            if (payload.Length < 126)
            {
                frame.Add((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.Add(126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            else
            {
                frame.Add(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.Add((byte)((long)payload.Length >> shift));
            }
            frame.AddRange(payload);
            return frame.ToArray();
        }
    }
}
