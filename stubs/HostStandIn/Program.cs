// Stand-in for the payment host's REST API, used only on this machine for runs and tests.
// It answers every POST that RemoteClient.SendRequest sends with an AuthResponse-shaped JSON object, computed
// from the request and from its own in-memory ledger of what it approved.
// An authorisation of 66.60 acts out a host that times out: Status 3 with a new Stin, and no answer at all
// (the connection is dropped) to a void of that Stin. A receipt without a stin is refused without a Stin.
// Usage: HostStandIn.exe <port> <certPassword> [declineAbove]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostStandIn
{
    class Program
    {
        class Entry
        {
            public string Type, Stin, TransId, ApprovalCode, MaskedPan = "****", CardType = "CARD";
            public decimal Amount, Returned;
            public bool Approved, Settled, Voided, TimedOut;
        }

        const string EmptyArray = "W10="; // base64 of "[]"
        static readonly Dictionary<string, Entry> ledger = new Dictionary<string, Entry>();
        static readonly List<KeyValuePair<string, string>> receipts = new List<KeyValuePair<string, string>>();
        static int counter;
        static string certPassword;
        static decimal declineAbove = 100.00m;
        const decimal TimeOutAmount = 66.60m;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            certPassword = args[1];
            if (args.Length > 2)
                declineAbove = decimal.Parse(args[2], CultureInfo.InvariantCulture);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("HostStandIn listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    JObject reply;
                    try { reply = Answer(body); }
                    catch (Exception ex) { reply = Log("error", ex.Message, new JObject { ["Status"] = "0", ["ErrorText"] = Clean(ex.Message) }); }
                    if (reply == null)
                    {
                        ctx.Response.Abort();
                        continue;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception ex) { Console.WriteLine("connection error: " + ex.Message); }
            }
        }

        static JObject Answer(string body)
        {
            JObject req = null;
            try { req = JObject.Parse(body); } catch (JsonException) { }
            var header = req?["header"] as JObject;
            if (header == null)
                return Log("flat", "ok", new JObject { ["Status"] = "1" });
            var data = req["transactionData"] as JObject ?? new JObject();
            string type = Str(header["transactionType"]);
            string stin = Str(data["stin"]), transId = Str(data["transId"]);
            decimal amount;
            decimal.TryParse(Str(data["amount"]), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            switch (type.ToUpperInvariant())
            {
                case "CERTINFO":
                    return Log(type, "cert password sent", new JObject { ["Status"] = "1", ["certpasspwd"] = certPassword });
                case "RECEIPT":
                    if (stin == "")
                        return Log(type, "refused: no stin", new JObject { ["Status"] = "0", ["ErrorText"] = "No stin" });
                    receipts.Add(new KeyValuePair<string, string>(stin, Str(data["additionalData"])));
                    return Log(type, "recorded for stin " + stin, new JObject { ["Status"] = "1", ["Stin"] = Clean(stin) });
                case "VOID":
                    return Void(type, stin, transId, amount);
                case "RETURN":
                    return Return(type, req, stin, transId, amount);
                case "FORCE":
                    return Authorise(type, req, amount, true);
                default:
                    return stin != "" ? Settle(type, stin, amount) : Authorise(type, req, amount, false);
            }
        }

        // New authorisation (SALE, AUTH, ...) or Force: new Stin/TransId, approved unless the amount is above the limit.
        static JObject Authorise(string type, JObject req, decimal amount, bool force)
        {
            Entry e = NewEntry(type, req, amount, force || amount <= declineAbove);
            if (!force && amount == TimeOutAmount)
            {
                e.Approved = false;
                e.TimedOut = true;
                return Log(type, "timed out " + e.Stin, Reply(e, "3", "Time out"));
            }
            if (force && Str(req["transactionData"]?["authCode"]) != "")
                e.ApprovalCode = Clean(Str(req["transactionData"]["authCode"]));
            return Log(type, Decision(e), Auth(e, "Amount above limit"));
        }

        static JObject Settle(string type, string stin, decimal amount)
        {
            Entry e;
            if (!ledger.TryGetValue(stin, out e))
                return Log(type, "settle refused: unknown stin " + stin, Reply(Unknown(stin, "", amount), "0", "Unknown stin"));
            if (!e.Approved || e.Voided)
                return Log(type, "settle refused: stin " + stin + (e.Voided ? " voided" : " not approved"),
                    Reply(e, "0", e.Voided ? "Transaction voided" : "Transaction not approved"));
            e.Settled = true;
            return Log(type, "settled " + stin, Reply(e, "1", ""));
        }

        // Void or reversal of what this host approved. With no stin and no transId there is nothing to look up
        // (a reversal after an auth that got no reply): it is acknowledged with a new Stin, as an empty Stin
        // counts as a failed reversal.
        static JObject Void(string type, string stin, string transId, decimal amount)
        {
            if (stin == "" && transId == "")
            {
                int n = ++counter;
                var none = Unknown("S" + n.ToString("D7"), "T" + n.ToString("D7"), amount);
                return Log(type, "acknowledged, nothing to reverse, new stin " + none.Stin, Reply(none, "1", ""));
            }
            Entry e = Find(stin, transId);
            if (e != null && e.TimedOut)
                return Log(type, "no answer to the void of " + e.Stin, null);
            if (e == null || !e.Approved || e.Voided)
                return Log(type, "refused: " + (e == null ? "unknown" : e.Voided ? "already voided" : "not approved"),
                    Reply(e ?? Unknown(stin, transId, amount), "0", e == null ? "Unknown stin" : e.Voided ? "Already voided" : "Transaction not approved"));
            e.Voided = true;
            return Log(type, "voided " + e.Stin + " " + Amount(e.Amount), Reply(e, "1", ""));
        }

        // Return of (part of) an approved transaction, at most what is left of its amount; new Stin/TransId.
        static JObject Return(string type, JObject req, string stin, string transId, decimal amount)
        {
            Entry o = Find(stin, transId);
            string error = o == null ? "Unknown stin" : !o.Approved || o.Voided ? "Transaction not approved or voided"
                : amount > o.Amount - o.Returned ? "Amount above refundable " + Amount(o.Amount - o.Returned) : null;
            if (error != null)
                return Log(type, "refused: " + error, Reply(o ?? Unknown(stin, transId, amount), "0", error));
            o.Returned += amount;
            Entry e = NewEntry(type, req, amount, true);
            e.MaskedPan = o.MaskedPan;
            e.CardType = o.CardType;
            return Log(type, Decision(e) + " of " + o.Stin, Auth(e, ""));
        }

        static Entry NewEntry(string type, JObject req, decimal amount, bool approved)
        {
            int n = ++counter;
            var e = new Entry { Type = type, Stin = "S" + n.ToString("D7"), TransId = "T" + n.ToString("D7"), Amount = amount, Approved = approved };
            if (approved)
                e.ApprovalCode = "A" + n.ToString("D5");
            Card(req, e);
            ledger[e.Stin] = e;
            return e;
        }

        static Entry Find(string stin, string transId)
        {
            Entry e;
            if (stin != "")
                return ledger.TryGetValue(stin, out e) ? e : null;
            return transId == "" ? null : ledger.Values.FirstOrDefault(x => x.TransId == transId);
        }

        static Entry Unknown(string stin, string transId, decimal amount) { return new Entry { Stin = Clean(stin), TransId = Clean(transId), Amount = amount }; }

        // PAN from tag 5A, 57 or clear track data; brand from the PAN, the AID (4F/9F06) or the label (50).
        static void Card(JObject req, Entry e)
        {
            var tags = new Dictionary<string, string>();
            foreach (JToken t in req["emvTags"]?["emvtags"] as JArray ?? new JArray())
                tags[Str(t["tag"]).ToUpperInvariant()] = Str(t["value"]);
            string v, pan = null;
            if (tags.TryGetValue("5A", out v))
                pan = v.TrimEnd('F', 'f');
            else if (tags.TryGetValue("57", out v))
                pan = v.Split('D', 'd', '=')[0];
            else
            {
                Match m = Regex.Match(Str(req["transactionData"]?["trackData"]), @"(?:%B|;|^)(\d{12,19})[\^=]");
                if (m.Success)
                    pan = m.Groups[1].Value;
            }
            if (pan != null && !Regex.IsMatch(pan, @"^\d{12,19}$"))
                pan = null;
            string aid = tags.TryGetValue("4F", out v) || tags.TryGetValue("9F06", out v) ? v.ToUpperInvariant() : "";
            string label = tags.TryGetValue("50", out v) ? Clean(Regex.IsMatch(v, "^([0-9A-Fa-f]{2})+$")
                ? Encoding.ASCII.GetString(Enumerable.Range(0, v.Length / 2).Select(i => Convert.ToByte(v.Substring(i * 2, 2), 16)).ToArray()) : v) : "";
            string brand = pan == null ? null : pan.StartsWith("4") ? "VISA" : Regex.IsMatch(pan, "^(5[1-5]|2[2-7])") ? "MC"
                : Regex.IsMatch(pan, "^3[47]") ? "AMEX" : Regex.IsMatch(pan, "^(6011|65|64[4-9])") ? "DISCOVER" : null;
            if (brand == null)
                brand = aid.StartsWith("A000000003") ? "VISA" : aid.StartsWith("A000000004") ? "MC"
                    : aid.StartsWith("A000000025") ? "AMEX" : aid.StartsWith("A000000152") ? "DISCOVER" : null;
            e.CardType = brand ?? (label != "" ? label : "CARD");
            if (pan != null)
                e.MaskedPan = new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
        }

        // Reply to an authorisation: approval or decline, with exactly one 8A tag.
        static JObject Auth(Entry e, string declineText)
        {
            JObject r = Reply(e, e.Approved ? "1" : "0", e.Approved ? "" : declineText);
            r["Auth_Response"] = e.Approved ? "AA00 APPROVED" : "DE05 DECLINED";
            r["emvTags"] = new JObject { ["emvtags"] = new JArray(new JObject { ["tag"] = "8A", ["length"] = "2", ["value"] = e.Approved ? "3030" : "3035" }) };
            return r;
        }

        static JObject Reply(Entry e, string status, string errorText)
        {
            var r = new JObject { ["Status"] = status, ["OriginalAuthAmount"] = Amount(e.Amount), ["TransId"] = e.TransId, ["Stin"] = e.Stin,
                ["MaskedPan"] = e.MaskedPan, ["CardType"] = e.CardType, ["ErrorText"] = errorText, ["AdditionalData"] = EmptyArray };
            if (status == "1")
            {
                r["ApprovalCode"] = e.ApprovalCode ?? "A00000";
                r["AuthAmount"] = Amount(e.Amount);
            }
            return r;
        }

        static string Decision(Entry e)
        {
            return (e.Approved ? "approved " : "declined ") + e.Stin + " " + Amount(e.Amount) + " " + e.CardType + " " + e.MaskedPan;
        }

        static JObject Log(string type, string decision, JObject reply)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + (type == "" ? "(no type)" : type) + ": " + decision);
            return reply;
        }

        static string Amount(decimal v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        static string Str(JToken t) { return t == null || t.Type == JTokenType.Null ? "" : t.ToString(); }

        // Reply values are put into JSON by the callers without escaping: no quotes, backslashes or control characters.
        static string Clean(string s) { return Regex.Replace(s ?? "", @"[""\\\p{C}]", ""); }
    }
}
