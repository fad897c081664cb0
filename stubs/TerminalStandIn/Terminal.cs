// Stand-in for the card terminal (the terminal-simulator client that the device SDK's SIM mode
// waits for), used only on this machine: the terminal's side of the frame protocol. Every command
// gets an answer (the SDK's sender waits until something comes back), and the customer's actions
// are turned into the frames the SDK's parsers read. Frames are STX "NN.payload" ETX LRC, LRC = XOR
// of everything after STX up to and including ETX.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TerminalStandIn
{
    public class Terminal
    {
        private const char FS = '\x1C';
        private const string Serial = "0ISC250-31P2592A";
        private const string DeviceKsn = "FFFF9876543210E00000";

        /// <summary>
        /// 07.x unit data: the SDK reads field 1 (model, must hold iSC250 for signature capture),
        /// 2 (serial), 6 (security module), 7 (OS) and 8 (application version, RBA 14.04).
        /// </summary>
        private static readonly string[] UnitData =
        {
            "INGNAR", "iSC250", Serial, "65536", "131072", "0000", "0401", "3806", "1404", "0000", "0000", "N/A", "N/A",
            "80423260", "0467", "0488", "0101", "0308", "0211", "0373", "0026", "0204", "NONE", "YES"
        };

        /// <summary>
        /// Configuration the terminal holds, "group/index" to value: written by 60.x, read by 61.x.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Config = new ConcurrentDictionary<string, string>();
        private static int transactionCounter;

        private readonly Link link;
        private readonly ActionsFile actions;
        private readonly object gate = new object();
        private readonly Random random = new Random();
        /// <summary>
        /// Requests the SDK made that wait for the customer: card, pin, sign, button.
        /// </summary>
        private readonly HashSet<string> pending = new HashSet<string>();
        private List<string> signatureBlocks = new List<string>();

        private string amount = "0";
        private string transactionType = "00";
        // The chip card in the reader and how far its exchange has gone: 1 inserted, 2 card data
        // sent, 3 authorisation request sent, 4 decision sent (removed at the next 00.).
        private string[] chip;
        private int chipStage;
        private bool initiated;
        private bool aidSent;
        private bool paymentTypeSet;
        private string atc;
        private string arqc;
        private string cvm;
        private string[] pin;

        public Terminal(Link link, ActionsFile actions)
        {
            this.link = link;
            this.actions = actions;
        }

        public void Poll()
        {
            lock (gate)
            {
                TakeActions();
            }
        }

        /// <summary>
        /// Answers one command from the SDK; body is the frame text between STX and ETX.
        /// </summary>
        public void OnCommand(string body)
        {
            lock (gate)
            {
                string id = body.Length >= 2 ? body.Substring(0, 2) : body;
                string rest = body.Length > 3 ? body.Substring(3) : "";
                string[] fields = rest.Split(FS);
                if (Silent(id))
                    return;
                switch (id)
                {
                    case "00":  // Offline: the echo raises the SDK's offline event; what waited for the customer is dropped.
                        Reply(body);
                        pending.Clear();
                        if (chipStage == 4)
                        {
                            Send("09.020201R");
                            chip = null;
                            chipStage = 0;
                        }
                        break;
                    case "01":  // Online
                        Reply(body);
                        break;
                    case "07":  // Unit data request
                        Reply("07." + string.Join(FS.ToString(), UnitData));
                        break;
                    case "29":  // Get variable
                        GetVariable(body);
                        break;
                    case "60":  // Configuration write: group FS index FS value
                        if (fields.Length >= 3)
                            Config[fields[0] + "/" + fields[1]] = string.Join(FS.ToString(), fields.Skip(2));
                        Reply("60.2");
                        break;
                    case "61":  // Configuration read: group FS index
                        string value;
                        string index = fields.Length > 1 ? fields[1] : "";
                        Config.TryGetValue(fields[0] + "/" + index, out value);
                        Reply("61.2" + fields[0] + FS + index + FS + value);
                        break;
                    case "62":  // File write
                        Reply("62.2");
                        break;
                    case "13":  // Amount
                        Ack();
                        amount = new string(fields[0].Where(char.IsDigit).ToArray());
                        if (chipStage == 1 && initiated && chip.Contains("debit") && !aidSent)
                        {
                            Send(Emv("07", un => Hex("84", Aid()) + Hex("9F33", "E0F8C8")));
                            aidSent = true;
                        }
                        else if (chipStage == 1 && initiated && !aidSent)
                        {
                            Send(Emv("02", CardTags));
                            chipStage = 2;
                        }
                        else if (chipStage == 2 && paymentTypeSet && chip.Contains("offline"))
                        {
                            // The card approves offline at its first GenerateAC: 33.05 with a TC, no 33.03.
                            StartAuthorisation();
                            Send(Emv("05", un => DecisionTags(Text('T', "8A", "Y1"), un)));
                            chipStage = 4;
                        }
                        else if (chipStage == 2 && paymentTypeSet)
                        {
                            StartAuthorisation();
                            Send(Emv("03", AuthorisationTags));
                            chipStage = 3;
                        }
                        break;
                    case "14":  // Transaction type
                        Ack();
                        transactionType = rest.StartsWith("03") ? "20" : "00";  // 9C: refund or purchase
                        break;
                    case "04":  // Payment type
                        Ack();
                        paymentTypeSet = chipStage == 2;
                        break;
                    case "33":  // EMV
                        Ack();
                        string sub = rest.Length >= 2 ? rest.Substring(0, 2) : "";
                        if (sub == "00" && chipStage == 1)
                        {
                            initiated = true;
                        }
                        else if (sub == "07" && chipStage == 1 && aidSent)
                        {
                            // The SDK's 33.07 names the capabilities to use for the debit AID.
                            Send(Emv("02", CardTags));
                            chipStage = 2;
                        }
                        else if (sub == "04" && chipStage == 3)
                        {
                            Send(Emv("05", un => DecisionTags(body, un)));
                            chipStage = 4;
                        }
                        break;
                    case "23":  // Card read request
                        Ack();
                        pending.Add("card");
                        break;
                    case "31":  // PIN entry request
                        Ack();
                        pending.Add("pin");
                        break;
                    case "20":  // Signature request
                        Ack();
                        pending.Add("sign");
                        break;
                    case "24":  // Form: a named form waits for a key; without one only a prompt line changes
                        Ack();
                        if (fields[0].Length > 0)
                            pending.Add("button");
                        break;
                    case "15":  // Soft reset: what waited for the customer is dropped.
                        Ack();
                        pending.Clear();
                        break;
                    default:    // Reboot (97.), EMV flow control and the rest
                        Ack();
                        break;
                }
                TakeActions();
            }
        }

        /// <summary>
        /// A silent action at the top of the file for this command id: the command is left
        /// unanswered.
        /// </summary>
        private bool Silent(string id)
        {
            lock (actions)
            {
                actions.Refresh(words => Config[words[1] + "/" + words[2]] = words[3]);
                string[] action = actions.Peek();
                if (action == null || action[0] != "silent" || action[1] != id)
                    return false;
                actions.Pop();
                Program.Log(link.Name, "action " + string.Join(" ", action));
                return true;
            }
        }

        /// <summary>
        /// 29.x get variable: the key serial numbers (810), the signature block count (712) and the
        /// signature blocks (700..708).
        /// </summary>
        private void GetVariable(string body)
        {
            if (body.StartsWith("29.00000810"))
            {
                Reply("29.20000810KSN_0=" + DeviceKsn + "\n");
            }
            else if (body.StartsWith("29.00000712"))
            {
                // MessageHandler reads the block count after the 11 characters of "29.20000712".
                Reply("29.20000712" + signatureBlocks.Count);
            }
            else if (body.StartsWith("29.0000070") && body.Length > 10 && char.IsDigit(body[10]))
            {
                int n = body[10] - '0';
                Reply("29.2000070" + n + (n < signatureBlocks.Count ? signatureBlocks[n] : ""));
            }
            else
            {
                Ack();
            }
        }

        /// <summary>
        /// Takes actions from the top of the file while the SDK waits for them.
        /// </summary>
        private void TakeActions()
        {
            lock (actions)
            {
                actions.Refresh(words => Config[words[1] + "/" + words[2]] = words[3]);
                string[] action;
                while ((action = actions.Peek()) != null)
                {
                    string need = action[0] == "swipe" || action[0] == "tap" || action[0] == "keyed" || action[0] == "chip" ? "card" : action[0];
                    if (!pending.Remove(need))
                        return;
                    actions.Pop();
                    Program.Log(link.Name, "action " + string.Join(" ", action));
                    Act(action);
                }
            }
        }

        private void Act(string[] a)
        {
            switch (a[0])
            {
                case "swipe":
                    Send(CardRead('M', a[1], a[2].Replace('_', ' '), a[3], a.Length > 4 ? a[4] : "101"));
                    break;
                case "tap":
                    Send(CardRead('C', a[1], null, a[2], a.Length > 3 ? a[3] : "201"));
                    break;
                case "keyed":
                    Send(CardRead('H', a[1], null, a[2], "000"));
                    break;
                case "chip":
                    chip = a;
                    chipStage = 1;
                    initiated = paymentTypeSet = aidSent = false;
                    Send("23.0S");
                    break;
                case "pin":
                    Send("31.0" + a[1] + a[2]);
                    break;
                case "sign":
                    signatureBlocks = SignatureBlocks(a);
                    Send("20.0");
                    break;
                case "button":
                    string id = a[1];
                    Send("24.0" + (id.Length == 2 && id.All(Uri.IsHexDigit) ? (char)Convert.ToInt32(id, 16) : id[0]));
                    break;
            }
        }

        /// <summary>
        /// 23.0 card data: the source (M swipe, C tap, H keyed) followed by track 1 when there is a
        /// name, FS and track 2, with sentinels, as the SDK's ISO parser reads them, then FS and the
        /// encrypted tracks as KSN:count:data (the data stands for the ciphertext; the host treats it
        /// as opaque). The last discretionary digit is chosen so that the LRC is not 0x03 (the SDK
        /// takes the last 0x03 as ETX).
        /// </summary>
        private static string CardRead(char source, string pan, string name, string yymm, string serviceCode)
        {
            string body = null;
            for (int v = 0; v < 10 && (body == null || Lrc(body) == 0x03); v++)
            {
                string data = yymm + serviceCode + Digest(pan + yymm) + "0000" + v;
                string track1 = name == null ? "" : "%B" + pan + "^" + name + "^" + data + "?";
                string track2 = ";" + pan + "=" + data + "?";
                body = "23.0" + source + track1 + FS + track2 + FS + DeviceKsn + ":" + (name == null ? 1 : 2) + ":" + Cryptogram(track1 + track2);
            }
            return body;
        }

        /// <summary>
        /// Five digits that follow from the text, for discretionary data.
        /// </summary>
        private static string Digest(string text)
        {
            int h = 0;
            foreach (char c in text)
                h = (h * 31 + c) % 100000;
            return h.ToString("00000");
        }

        // ---- EMV: tags are FS T<tag>:<length>:h<hex> or :a<text>; D<tag> for the terminal's own.

        /// <summary>
        /// 33.sub.0000 and the tags. The unpredictable number 9F37 is drawn again until the LRC is
        /// not 0x03.
        /// </summary>
        private string Emv(string sub, Func<string, string> tags)
        {
            string body = null;
            for (int i = 0; i < 20 && (body == null || Lrc(body) == 0x03); i++)
            {
                string un = random.Next().ToString("X8");
                body = "33." + sub + ".0000" + tags(un) + Hex("9F37", un);
            }
            return body;
        }

        private static string Hex(string tag, string hex)
        {
            if (hex.Length % 2 != 0)
                hex += "F";
            return FS + "T" + tag + ":" + (hex.Length / 2).ToString("00") + ":h" + hex;
        }

        private static string Text(char kind, string tag, string text)
        {
            return FS + kind.ToString() + tag + ":" + text.Length.ToString("00") + ":a" + text;
        }

        /// <summary>
        /// AID and application label by the card's first digit.
        /// </summary>
        private static string[] Application(string pan)
        {
            switch (pan[0])
            {
                case '4': return new[] { "A0000000031010", "VISA CREDIT" };
                case '2':
                case '5': return new[] { "A0000000041010", "MASTERCARD" };
                case '3': return new[] { "A00000002501", "AMERICAN EXPRESS" };
                case '6': return new[] { "A0000001523010", "DISCOVER" };
                default: return new[] { "A0000000000000", "CREDIT" };
            }
        }

        /// <summary>
        /// The card's AID: by brand, or the US common debit AID of the brand for a debit card.
        /// </summary>
        private string Aid()
        {
            if (!chip.Contains("debit"))
                return Application(chip[1])[0];
            switch (chip[1][0])
            {
                case '4': return "A0000000980840";
                case '2':
                case '5': return "A0000000042203";
                case '6': return "A0000001524010";
                default: return "A0000006200620";
            }
        }

        private string Track2Equivalent()
        {
            return chip[1] + "D" + chip[2] + "201" + Digest(chip[1] + chip[2]);
        }

        /// <summary>
        /// 33.02: track-2 equivalent data, the KSN of its encryption (DFEE12) and the card's
        /// identity.
        /// </summary>
        private string CardTags(string un)
        {
            string pan = chip[1], yymm = chip[2];
            string[] app = Application(pan);
            string name = chip.Skip(3).FirstOrDefault(w => w.Contains("/"));
            int year, month;
            string day = int.TryParse(yymm.Substring(0, 2), out year) && int.TryParse(yymm.Substring(2), out month) && month >= 1 && month <= 12
                ? DateTime.DaysInMonth(2000 + year, month).ToString() : "31";
            return Hex("57", Track2Equivalent()) + Hex("DFEE12", DeviceKsn) + Hex("5A", pan) + Hex("5F24", yymm + day)
                + (name == null ? "" : Text('T', "5F20", name.Replace('_', ' ')))
                + Hex("5F30", "0201") + Hex("5F34", "01") + Hex("4F", Aid()) + Hex("84", Aid()) + Hex("9F06", Aid())
                + Text('T', "50", app[1]) + Text('T', "9F1E", Serial.Substring(8)) + Hex("9F35", "22") + Text('D', "9001", "C");
        }

        /// <summary>
        /// Before 33.03: the card counts the transaction, and a pin action at the top of the file is
        /// the online PIN; without one the card asks for a signature.
        /// </summary>
        private void StartAuthorisation()
        {
            atc = (++transactionCounter % 0x10000).ToString("X4");
            pin = null;
            lock (actions)
            {
                if (actions.Peek() != null && actions.Peek()[0] == "pin")
                {
                    pin = actions.Peek();
                    actions.Pop();
                    Program.Log(link.Name, "action " + string.Join(" ", pin));
                }
            }
            cvm = pin != null ? "420300" : "1E0300";
        }

        /// <summary>
        /// 33.03: the authorisation request with the ARQC over card, amount, counter and
        /// unpredictable number.
        /// </summary>
        private string AuthorisationTags(string un)
        {
            string amount12 = amount.PadLeft(12, '0');
            amount12 = amount12.Substring(amount12.Length - 12);
            arqc = Cryptogram(chip[1] + amount12 + atc + un);
            string aid = Aid();
            return Hex("9F02", amount12) + Hex("9F03", "000000000000") + Hex("9F26", arqc) + Hex("9F27", "80")
                + Hex("95", "0000008000") + (chip.Contains("noiad") ? "" : Hex("9F10", "06010A03A00000")) + Hex("9F34", cvm) + Hex("9F36", atc)
                + Hex("82", "1800") + Hex("9A", DateTime.Now.ToString("yyMMdd")) + Hex("9C", transactionType)
                + Hex("5F2A", "0840") + Hex("9F1A", "0840") + Hex("9F33", "E0B8C8") + Hex("9F35", "22") + Hex("84", aid)
                + Text('T', "9F1E", Serial.Substring(8)) + Hex("57", Track2Equivalent()) + Hex("5A", chip[1]) + Hex("5F34", "01")
                + (pin == null ? "" : Hex("99", pin[1]) + Hex("DFEE12", pin[2]));
        }

        /// <summary>
        /// 33.05: the card approves (TC, confirmation A) when the host's 8A in the SDK's 33.04 is
        /// 00 (Y1: approved offline) and the action does not say decline; otherwise it declines
        /// (AAC, confirmation D).
        /// </summary>
        private string DecisionTags(string request, string un)
        {
            string code = "";
            foreach (string tlv in request.Split(FS).Skip(1))
            {
                int colon = tlv.IndexOf(':');
                int second = colon < 0 ? -1 : tlv.IndexOf(':', colon + 1);
                if (colon < 1 || second < 0 || second + 1 >= tlv.Length || tlv.Substring(1, colon - 1) != "8A")
                    continue;
                code = tlv.Substring(second + 2);
                if (tlv[second + 1] == 'h' && code.Length % 2 == 0 && code.All(Uri.IsHexDigit))
                    code = new string(Enumerable.Range(0, code.Length / 2).Select(i => (char)Convert.ToByte(code.Substring(i * 2, 2), 16)).ToArray());
            }
            bool approved = (code == "00" || code == "Y1") && !chip.Contains("decline");
            string cryptogram = Cryptogram(arqc + code + approved + un);
            return Hex("9F27", approved ? "40" : "00") + Hex("9F26", cryptogram) + (code == "" ? "" : Text('T', "8A", code))
                + Hex("95", "0000008000") + Hex("9B", "E800") + Hex("9F34", cvm) + Hex("9F36", atc)
                + Text('D', "1003", approved ? "A" : "D");
        }

        private static string Cryptogram(string input)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(Encoding.ASCII.GetBytes(input)).Take(8).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// Signature points in the 3-byte ASCII format: a stroke starts with an absolute record of
        /// 4 bytes (0x60..0x6F, then 11-bit X and Y), goes on with relative records of 3 bytes
        /// (9-bit signed steps, an absolute one when a step is larger) and ends with 'p' (pen up).
        /// The data is cut into at most 9 blocks (the SDK asks for 29.0000070n with one digit),
        /// sized so that no block frame has LRC 0x03.
        /// </summary>
        private static List<string> SignatureBlocks(string[] a)
        {
            StringBuilder data = new StringBuilder();
            bool down = false;
            int x0 = 0, y0 = 0;
            foreach (string word in a.Skip(1))
            {
                string[] xy = word.Split(',');
                int x, y;
                if (word == "|" || xy.Length != 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y))
                {
                    if (down)
                        data.Append('p');
                    down = false;
                    continue;
                }
                x = Math.Max(0, Math.Min(2047, x));
                y = Math.Max(0, Math.Min(2047, y));
                int dx = x - x0, dy = y - y0;
                if (!down || dx < -256 || dx > 255 || dy < -256 || dy > 255)
                {
                    data.Append((char)(0x60 | (x >> 9) << 2 | y >> 9)).Append((char)(0x20 + (x >> 3 & 0x3F)))
                        .Append((char)(0x20 + (y >> 3 & 0x3F))).Append((char)(0x20 + ((x & 7) << 3 | y & 7)));
                }
                else
                {
                    data.Append((char)(0x20 + ((dx & 0x1FF) >> 3))).Append((char)(0x20 + ((dy & 0x1FF) >> 3)))
                        .Append((char)(0x20 + ((dx & 7) << 3 | dy & 7)));
                }
                x0 = x;
                y0 = y;
                down = true;
            }
            if (down)
                data.Append('p');

            string all = data.ToString();
            int least = Math.Max(1, (all.Length + 8) / 9);
            List<string> first = null;
            for (int size = Math.Max(least, 256); size >= least; size--)
            {
                List<string> blocks = new List<string>();
                for (int i = 0; i < all.Length; i += size)
                    blocks.Add(all.Substring(i, Math.Min(size, all.Length - i)));
                first = first ?? blocks;
                if (Lrc("29.20000712" + blocks.Count) != 0x03 && !blocks.Where((b, n) => Lrc("29.2000070" + n + b) == 0x03).Any())
                    return blocks;
            }
            return first;
        }

        // ---- Frames

        public static string Latin1(byte[] bytes)
        {
            return new string(bytes.Select(b => (char)b).ToArray());
        }

        private static byte Lrc(string body)
        {
            byte lrc = 0x03;
            foreach (char c in body)
                lrc ^= (byte)c;
            return lrc;
        }

        private byte[] Frame(string body)
        {
            byte lrc = Lrc(body);
            if (lrc == 0x03)
                Program.Log(link.Name, "warning: LRC 0x03, the SDK will measure this frame one byte long: " + Program.Show(body));
            return new[] { (byte)0x02 }.Concat(body.Select(c => (byte)c)).Concat(new byte[] { 0x03, lrc }).ToArray();
        }

        private void Ack()
        {
            link.Enqueue(new Outgoing { Ack = true });
        }

        private void Reply(string body)
        {
            link.Enqueue(new Outgoing { Ack = true, Frame = Frame(body) });
        }

        /// <summary>
        /// A frame the terminal sends on its own: the customer's doing.
        /// </summary>
        private void Send(string body)
        {
            link.Enqueue(new Outgoing { Frame = Frame(body) });
        }
    }
}
