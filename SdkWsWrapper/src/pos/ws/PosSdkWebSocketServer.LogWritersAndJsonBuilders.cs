/*
 * Writes one-line entries to per-day text logs, builds the JSON request texts for EMV, display and
 * host steps, and turns incoming JSON into nested dictionaries or a flattened object. Each log
 * writer creates its folder, appends to a file named by the current date, and on failure tries
 * again to record the exception message, swallowing a second failure. The builders splice values
 * into hand-written JSON, passing each through ToJsonText so quotes and control characters are
 * escaped and every value becomes a JSON string. They read shared instance state, mainly posData,
 * posAdditionalData and strings such as strCompanyId, strMerchantDba, strKeySlot and
 * strDeviceInfo, which must be set before a builder runs. Builders wrapped in try, which include
 * every one that parses strDeviceInfo, log any exception and return an empty string; the rest let
 * exceptions reach the caller.
 */
using log4net;
using log4net.Appender;
using log4net.Filter;
using log4net.Layout;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace SdkWsWrapper.pos.ws
{
    internal partial class PosSdkWebSocketServer : IDisposable
    {
         /// <summary>
         /// Appends strLog as one line to the current day's wrapper log. Creating the folder does
         /// nothing when it already exists. The file name is the local date in yyyyMMdd form
         /// followed by WSWrapperLog.txt, taken at the moment of the call, so a line written just
         /// after midnight starts a new file. The writer opens in append mode and is disposed after
         /// the single line, so no handle stays open between calls.
         /// </summary>
         public void WriteToLog(string strLog)
        {
            // Any failure here falls to the catch, so the method does not throw to its caller.
            // That includes a folder that cannot be created, or the file being open in another
            // writer, since a StreamWriter opened for writing shares the file only for reading.
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\WsWrapperLog\");
                using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\WsWrapperLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                {
                    w.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Writes only the exception message, to the same daily file. If this write fails
                    // too, the exception is dropped.
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\WsWrapperLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                    {
                        w.WriteLine("Exception: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Same daily append pattern as WriteToLog, for the settle timer, with its own folder and
        /// the SettleTimerLog.txt suffix. The fallback line carries only the exception message, and
        /// a failure there is swallowed.
        /// </summary>
        public void WriteToSettleTimerLog(string strLog)
        {
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\SettleTimerLog\");
                using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\SettleTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "SettleTimerLog.txt", true))
                {
                    w.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\SettleTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "SettleTimerLog.txt", true))
                    {
                        w.WriteLine("Exception: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same daily append pattern for the unsent-files timer, with its own folder and suffix.
        /// The folder is created again before the fallback write in the catch.
        /// </summary>
        public void WriteToUnSentFilesTimerLog(string strLog)
        {
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\UnsentFilesTimerLog\");
                using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\UnsentFilesTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "UnSentFilesTimerLog.txt", true))
                {
                    w.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(@"C:\@files\UnsentFilesTimerLog\");
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\UnSentFilesTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "UnSentFilesTimerLog.txt", true))
                    {
                        w.WriteLine("Exception: " + ex.Message);
                        this.WriteToUnSentFilesTimerLog(System.DateTime.Now + " Exception timerUnsentFiles: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same daily append pattern for the receipt timer, with its own folder and the
        /// ReceiptTimerLog.txt suffix.
        /// </summary>
        public void WriteToReceiptTimerLog(string strLog)
        {
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\ReceiptTimerLog\");
                using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\ReceiptTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "ReceiptTimerLog.txt", true))
                {
                    w.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\ReceiptTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "ReceiptTimerLog.txt", true))
                    {
                        w.WriteLine("Exception: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same daily append pattern for the reversal timer. The only difference is the fallback
        /// line, which is prefixed with "Exception ReversalTimer : " instead of "Exception: ".
        /// </summary>
        public void WriteToReversalTimerLog(string strLog)
        {
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\ReversalTimerLog\");
                using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\ReversalTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "ReversalTimerLog.txt", true))
                {
                    w.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(@"C:\@files\ReversalTimerLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "ReversalTimerLog.txt", true))
                    {
                        w.WriteLine("Exception ReversalTimer : " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Turns a JSON object text into a Dictionary whose nested objects are themselves
        /// dictionaries, at any depth. Example: {"a":1,"b":{"c":"x"}} gives a mapped to the long 1,
        /// and b mapped to a dictionary holding c mapped to "x". Arrays are not walked, so an array
        /// of objects stays as the JArray Json.NET produced. A JSON array or malformed text makes
        /// DeserializeObject throw, and nothing here catches it.
        /// </summary>
        public Dictionary<string, object> deserializeToDictionary(string jo)
        {
            // With object as the value type, Json.NET hands back its own types. Nested objects
            // arrive as JObject, arrays as JArray, and scalars as primitives such as long, double,
            // bool or string.
            Dictionary<string, object> values = JsonConvert.DeserializeObject<Dictionary<string, object>>(jo);
            Dictionary<string, object> values2 = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> d in values)
            {
                // if nested dictionary then call it recursively
                if (d.Value is JObject)
                {
                    // The nested JObject is written back to text and parsed again by the recursive
                    // call, so deeper values are parsed once more for each level above them.
                    values2.Add(d.Key, deserializeToDictionary(d.Value.ToString()));
                }
                else
                {
                    // Non-object values, including JArray and JSON null, which arrives as a null
                    // object, are copied into the new dictionary unchanged.
                    values2.Add(d.Key, d.Value);
                }
            }
            return values2;
        }
         
        /// <summary>
        /// Returns the text of value escaped for use inside a JSON string literal, without the
        /// surrounding quotes, so the builders can splice it between their own quote characters.
        /// Convert.ToString turns a null object into an empty string, so null comes back empty.
        /// </summary>
        private static string ToJsonText(object value)
        {
            // JsonConvert.ToString adds the enclosing double quotes and escapes quotes,
            // backslashes and control characters. Example: the text a"b becomes "a\"b", and a line
            // break becomes \n.
            string quoted = JsonConvert.ToString(Convert.ToString(value));
            // Dropping the first and last characters removes exactly the two quotes added above.
            // The shortest result, for empty text, has length 2, so the substring is never out of
            // range and yields an empty string.
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Builds the chip request from posData and posAdditionalData. The cashBack value is sent
        /// twice, as both cashBack and otherAmount. fallback is sent as the fallback flag.
        /// </summary>
        public string BuildEMVTransactionJson(string fallback)
        {
            // Fields such as reversalType, authCode, stin, tax and tip are written as empty
            // strings. purchaseId, nmiCode, cat_indicator, saf_indicator, taxFlag and purchaseCard
            // are written as "0". Every value, amounts included, is a JSON string.
            return "{\"Request\":\"RequestEMV\",\"RequestType\":\"EMV\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"0\",\"stin\":\"" + "\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cat_indicator\":\"0\",\"saf_indicator\":\"0\",\"cashBack\":\"" + ToJsonText(posAdditionalData["cashBack"]) + "\",\"otherAmount\":\"" + ToJsonText(posAdditionalData["cashBack"]) + "\",\"taxFlag\":\"0\",\"fallback\":\"" + ToJsonText(fallback) + "\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\"}";
        }

        /// <summary>
        /// Builds the chip request for the fee-bearing flow. amount comes from posData TotalAmount
        /// rather than amount, serviceCharge comes from posData ServiceFee, and cashBack is empty
        /// with no otherAmount field. The remaining fields match BuildEMVTransactionJson.
        /// </summary>
        public string BuildManualEMVTransactionJson(string fallback)
        {
            string disp = BuildDisplayTextJson();
            return "{\"Request\":\"RequestEMV\",\"RequestType\":\"EMV\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"0\",\"stin\":\"" + "\",\"amount\":\"" + ToJsonText(posData["TotalAmount"]) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + ToJsonText(posData["ServiceFee"]) + "\",\"cat_indicator\":\"0\",\"saf_indicator\":\"0\",\"cashBack\":\"" +
                "\",\"taxFlag\":\"0\",\"fallback\":\"" + ToJsonText(fallback) + "\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\"}";
        }

        /// <summary>
        /// Returns a fixed DisplayForm request naming a form file, text element and prompt; it
        /// reads no instance state.
        /// </summary>
        public string BuildEMVFlowSuspendedJson(string s1)
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"CASHB.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"PROMPTLINE1\",\"Prompt\":\"PROMPT15\"}";
        }
        /// <summary>
        /// The prompt text is "$", then the escaped posData amount, then " Amount Okay"; for amount
        /// 12.50 it reads $12.50 Amount Okay. Nothing is formatted here, so the amount appears
        /// exactly as stored.
        /// </summary>
        public string BuildAmountPromptJson()
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"AMTV.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"PROMPTLINE1\",\"Prompt\":\"$" + ToJsonText(posData["amount"]) + " Amount Okay\"}";
        }
        /// <summary>
        /// Shows the charge breakdown on one prompt line using the stored strings as they are. With
        /// amount 10.00, ServiceFee 1.50 and TotalAmount 11.50 the prompt reads 10.00 + Fee
        /// 1.50=11.50. The total is not computed or checked here, so it matches the sum only if
        /// posData was filled that way.
        /// </summary>
        public string BuildManualAmountPromptJson()
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"AMTV.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"PROMPTLINE1\",\"Prompt\":\"" + ToJsonText(posData["amount"]) + " + Fee " + ToJsonText(posData["ServiceFee"]) + "=" + ToJsonText(posData["TotalAmount"]) + "\"}";
        }

        public string BuildDisplayTextJson()
        {
            return "{\"line1\":\"   BREAK DOWN OF CHARGES\",\"line2\":\"Payment Amount: $" + ToJsonText(posData["amount"]) + "\",\"line3\":\"Fee Amount: $" + ToJsonText(posData["ServiceFee"]) + "\",\"line4\":\"Total Amount: $" + ToJsonText(posData["TotalAmount"]) + "\",\"line 5\":\"" + "\"}";

        }

        /// <summary>
        /// Same five-key text shape as BuildDisplayTextJson, with only the first two lines filled
        /// from the arguments, each escaped, and the rest empty.
        /// </summary>
        public string BuildDisplay2LineJson(string line1, string line2)
        {
            return "{\"line1\":\"" + ToJsonText(line1) + "\",\"line2\":\"" + ToJsonText(line2) + "\",\"line3\":\"" + "\",\"line4\":\"" + "\",\"line 5\":\"" + "\"}";

        }

        /// <summary>
        /// Returns a fixed DisplayForm request whose prompt is the literal Approved; it reads no
        /// instance state.
        /// </summary>
        public string BuildDisplayApprovedJson(string s1)
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"MSG.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"PROMPTLINE1\",\"Prompt\":\"Approved\"}";

        }

        /// <summary>
        /// Uses the same form file and text element as BuildDisplayApprovedJson, with the caller's
        /// message escaped into Prompt, so quotes or line breaks in the message cannot break the
        /// JSON.
        /// </summary>
        public string BuildDisplayMessageJson(string message)
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"MSG.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"PROMPTLINE1\",\"Prompt\":\"" + ToJsonText(message) + "\"}";

        }
        /// <summary>
        /// Returns a fixed ConfirmEMV request whose "8A" value is a literal and does not depend on
        /// the current transaction.
        /// </summary>
        public string BuildTransactionCancelJson()
        {
            return "{\"Request\":\"ConfirmEMV\",\"RequestType\":\"EMV\",\"8A\":\"05\"}";

        }

        /// <summary>
        /// Returns a fixed DisplayForm request naming a form file with an empty element id and
        /// prompt. BuildDisplaySwipeJson has the same shape with a different file.
        /// </summary>
        public string BuildDisplayIdleJson()
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"OFFLINE.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"\",\"Prompt\":\"\"}";

        }
        public string BuildDisplaySwipeJson()
        {
            return "{\"Request\":\"DisplayForm\",\"RequestType\":\"Display\",\"File\":\"SWIPE.K3Z\",\"ElementType\":\"T\",\"TextElementId\":\"\",\"Prompt\":\"\"}";

        }
        /// <summary>
        /// Builds a ResetEMV request carrying the same merchant and transaction identifiers as the
        /// chip request. partialApproval is fixed at "0" rather than taken from posAdditionalData,
        /// and cashBack is also copied into otherAmount. It has no fallback field, and any
        /// exception from a lookup reaches the caller, since nothing here catches.
        /// </summary>
        public string BuildButtonIdJson(string s1)
        {
            return "{\"Request\":\"ResetEMV\",\"RequestType\":\"EMV\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"cashBack\":\"" + ToJsonText(posAdditionalData["cashBack"]) + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\",\"partialApproval\":\"0\",\"nmiCode\":\"0\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"otherAmount\":\"" + ToJsonText(posAdditionalData["cashBack"]) + "\"}";
        }

        /// <summary>
        /// Builds a ResetEMV request whose cashBack and otheramount values are literals rather than
        /// taken from posAdditionalData. The key otheramount is lower-case here, while the other
        /// builders write otherAmount.
        /// </summary>
        public string BuildEMVCashbackJson(string fallback)
        {
            return "{\"Request\":\"ResetEMV\",\"RequestType\":\"EMV\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"0\",\"nmiCode\":\"0\",\"stin\":\"" + "\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"otheramount\":\"10.00\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cat_indicator\":\"0\",\"saf_indicator\":\"0\",\"cashBack\":\"10.00\",\"taxFlag\":\"0\",\"fallback\":\"" + ToJsonText(fallback) + "\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\"}";
        }

        /// <summary>
        /// Builds the host request that carries card data. strmsd must be a JSON object holding
        /// KSN, pin, pinKSN, trackData, cardVerification, terminalType, expDate, posAppName,
        /// posAppVersion and terminalAppName. strDeviceInfo must hold TERM, SN and APP_VER.
        /// strFBflag becomes the fallback field, and cashBack is fixed at "0".
        /// </summary>
        public string BuildFallbackTransactionJson(string strmsd, string strFBflag)
        {
            string ss = "";
            try
            {
                // The catch below logs and returns an empty string in two cases. One is when
                // either text fails to parse. The other is when a named field is missing, because
                // the JObject indexer then yields null and calling ToString on it throws.
                JObject jCardData = JObject.Parse(strmsd);                
                JObject jDeviceInfo = JObject.Parse(strDeviceInfo);
                // emvReader, serialNumber and terminalAppVersion come from the device info.
                // terminalType and terminalAppName come from the card data. posEntryCode and stin
                // come from instance fields.
                ss = "{\"Request\":\"Host\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"0\",\"stin\":\"" + ToJsonText(strStin) + "\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cashBack\":\"0" + "\",\"cat_indicator\":\"0\",\"saf_indicator\":\"0\",\"taxFlag\":\"0\",\"fallback\":\"" + ToJsonText(strFBflag) + "\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\",\"KSN\":\"" + ToJsonText(jCardData["KSN"].ToString()) + "\",\"pin\":\"" + ToJsonText(jCardData["pin"].ToString()) + "\",\"pinKSN\":\"" + ToJsonText(jCardData["pinKSN"].ToString()) + "\",\"trackData\":\"" + ToJsonText(jCardData["trackData"].ToString()) + "\",\"cardVerification\":\"" + ToJsonText(jCardData["cardVerification"].ToString()) + "\",\"terminalType\":\"" + ToJsonText(jCardData["terminalType"].ToString()) 
                     + "\",\"expDate\":\"" + ToJsonText(jCardData["expDate"].ToString()) + "\",\"emvReader\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"serialNumber\":\"" + ToJsonText(jDeviceInfo["SN"].ToString()) + "\",\"posEntryCode\":\"" + ToJsonText(strPosEntryCode) + "\",\"posAppName\":\"" + ToJsonText(jCardData["posAppName"].ToString()) + "\",\"posAppVersion\":\"" + ToJsonText(jCardData["posAppVersion"].ToString()) + "\",\"terminalAppName\":\"" + ToJsonText(jCardData["terminalAppName"].ToString()) + "\",\"terminalAppVersion\":\"" + ToJsonText(jDeviceInfo["APP_VER"].ToString()) + "\"}";
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. No partial text escapes, because ss is
                // assigned only after the whole concatenation has succeeded.
                Log.Error(" Exception: " + ex.Message);
            }
            return ss;
        }
        /// <summary>
        /// Builds a host request with reversalType "1". Its amount and transaction types come from
        /// the arguments rather than posData, and authCode comes from strAuthCode. It has no
        /// accountId field and leaves cashBack and nmiCode empty. It returns "" after logging if
        /// strDeviceInfo fails to parse or lacks TERM, SN or APP_VER.
        /// </summary>
        public string BuildVoidTransactionJson(string strAmt, string strTransactionType, string strTransactionSuperType)
        {
            string ss = "";
            try
            {
                JObject jDeviceInfo = JObject.Parse(strDeviceInfo);

                ss = "{\"Request\":\"Host\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(strTransactionType) + "\",\"transactionSuperType\":\"" + ToJsonText(strTransactionSuperType) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "1\",\"purchaseId\":\"0\",\"authCode\":\"" + ToJsonText(strAuthCode) + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"" + "\",\"stin\":\"" + ToJsonText(strStin) + "\",\"amount\":\"" + ToJsonText(strAmt) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cashBack\":\"" + "\",\"taxFlag\":\"0\",\"fallback\":\"0\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\",\"emvReader\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"serialNumber\":\"" + ToJsonText(jDeviceInfo["SN"].ToString()) + "\",\"terminalAppVersion\":\"" + ToJsonText(jDeviceInfo["APP_VER"].ToString()) + "\"}";
            }
            catch (Exception ex)
            {
                Log.Error(" Exception: " + ex.Message);
            }
            return ss;
        }
        /// <summary>
        /// Builds a host request with accountId from strAccountId rather than posData. posAppName,
        /// posAppVersion and terminalAppName are literals, and terminalType is set to the device
        /// TERM value, the same value as emvReader. As in the other device-info builders, any
        /// failure yields "" after logging.
        /// </summary>
        public string BuildForceTransactionJson()
        {
            string ss = "";
            try
            {
                JObject jDeviceInfo = JObject.Parse(strDeviceInfo);

                ss = "{\"Request\":\"Host\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(strAccountId) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"0\",\"stin\":\"" + ToJsonText(strStin) + "\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cashBack\":\"" + "\",\"taxFlag\":\"0\",\"fallback\":\"0\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"emvReader\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"serialNumber\":\"" + ToJsonText(jDeviceInfo["SN"].ToString()) + "\",\"terminalAppVersion\":\"" + ToJsonText(jDeviceInfo["APP_VER"].ToString()) + "\",\"posAppName\":\"EMV_SDK\",\"posAppVersion\":\"101010\",\"terminalAppName\":\"INGNAR_RBA\",\"terminalType\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\"}";
            }
            catch (Exception ex)
            {
                Log.Error(" Exception: " + ex.Message);
            }

            return ss;
        }

        /// <summary>
        /// Builds an EMV request, not a host request, with reversalType "4" and authCode from
        /// strAuthCode. accountId comes from strAccountId, and the device TERM value fills both
        /// emvReader and terminalType. Any failure to parse strDeviceInfo or read its fields leaves
        /// ssT empty after logging.
        /// </summary>
        public string BuildReturnEMVTransactionJson()
        {
            string ssT = "";
            try
            {
                JObject jDeviceInfo = JObject.Parse(strDeviceInfo);
                ssT = "{\"Request\":\"RequestEMV\",\"RequestType\":\"EMV\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"" + ToJsonText(posData["transactionType"]) + "\",\"transactionSuperType\":\"" + ToJsonText(posData["transactionSuperType"]) + "\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(strAccountId) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(posAdditionalData["transId"]) + "\",\"reversalType\":\"4" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + ToJsonText(strAuthCode) + "\",\"partialApproval\":\"" + ToJsonText(posAdditionalData["partialApproval"]) + "\",\"nmiCode\":\"0\",\"stin\":\"" + ToJsonText(strStin) + "\",\"amount\":\"" + ToJsonText(posData["amount"]) + "\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cashBack\":\"" + "\",\"taxFlag\":\"0\",\"fallback\":\"0\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\",\"emvReader\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"serialNumber\":\"" + ToJsonText(jDeviceInfo["SN"].ToString()) + "\",\"posAppName\":\"EMV_SDK\",\"posAppVersion\":\"101010\",\"terminalAppName\":\"INGNAR_RBA\",\"terminalType\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"terminalAppVersion\":\"" + ToJsonText(jDeviceInfo["APP_VER"].ToString()) + "\"}";
            }
            catch (Exception ex)
            {
                Log.Error(" Exception: " + ex.Message);
            }
            return ssT;
        }

        /// <summary>
        /// Builds a host request with transactionType and transactionSuperType fixed as Receipt and
        /// Credit, and amount fixed at 0.00. transId comes from transIdFromAuthResponse rather than
        /// posAdditionalData, so that field must be set before the call. terminalType is a literal
        /// here instead of the device value.
        /// </summary>
        public string BuildReceiptTransactionJson()
        {
            string ssT = "";
            try
            {
                JObject jDeviceInfo = JObject.Parse(strDeviceInfo);
                ssT = "{\"Request\":\"Host\",\"companyId\":\"" + ToJsonText(strCompanyId) + "\",\"transactionType\":\"Receipt\",\"transactionSuperType\":\"Credit\",\"mid\":\"" + ToJsonText(posAdditionalData["mid"]) + "\",\"tid\":\"" + ToJsonText(posAdditionalData["tid"]) + "\",\"bankId\":\"" + ToJsonText(posAdditionalData["bankId"]) + "\",\"accountId\":\"" + ToJsonText(posData["accountId"]) + "\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"" + ToJsonText(transIdFromAuthResponse) + "\",\"reversalType\":\"0" +
                "\",\"purchaseId\":\"0\",\"authCode\":\"" + "\",\"partialApproval\":\"0\",\"nmiCode\":\"" + "\",\"stin\":\"" + ToJsonText(strStin) + "\",\"amount\":\"0.00\",\"adjustedAmount\":\"" + "\",\"tax\":\"" + "\",\"tip\":\"" + "\",\"convenienceFee\":\"" +
                "\",\"serviceCharge\":\"" + "\",\"cashBack\":\"" + "\",\"taxFlag\":\"0\",\"fallback\":\"0\",\"purchaseCard\":\"0\",\"zipCode\":\"" +
                "\",\"street\":\"" + "\",\"additionalData\":\"" + "\",\"keySlot\":\"" + ToJsonText(strKeySlot) + "\",\"emvReader\":\"" + ToJsonText(jDeviceInfo["TERM"].ToString()) + "\",\"terminalType\":\"22\",\"serialNumber\":\"" + ToJsonText(jDeviceInfo["SN"].ToString()) + "\",\"posAppName\":\"RENBEREN_SDK_1\",\"posAppVersion\":\"010101\",\"terminalAppName\":\"INGNAR_RBA\",\"terminalAppVersion\":\"" + ToJsonText(jDeviceInfo["APP_VER"].ToString()) + "\"}";
            }
            catch (Exception ex)
            {
                Log.Error(" Exception: " + ex.Message);
            }
            return ssT;
        }

        /// <summary>
        /// Every field is a literal except merchantDBA, which is escaped from strMerchantDba. No
        /// transaction data or device info is read.
        /// </summary>
        public string BuildCertInfoTransactionJson()
        {
            string ssT = "";
            try
            {
                ssT = "{\"Request\":\"Host\",\"companyId\":\"000001\",\"transactionType\":\"CertInfo\",\"transactionSuperType\":\"Credit\",\"mid\":\"000003749612\",\"tid\":\"002\",\"bankId\":\"1234\",\"accountId\":\"\",\"merchantDBA\":\"" + ToJsonText(strMerchantDba) + "\",\"transId\":\"\",\"reversalType\":\"0\",\"purchaseId\":\"0\",\"authCode\":\"\",\"partialApproval\":\"0\",\"nmiCode\":\"\",\"stin\":\"\",\"amount\":\"0.00\",\"adjustedAmount\":\"\",\"tax\":\"\",\"tip\":\"\",\"convenienceFee\":\"\",\"serviceCharge\":\"\",\"cashBack\":\"\",\"taxFlag\":\"0\",\"fallback\":\"0\",\"purchaseCard\":\"0\",\"zipCode\":\"\",\"street\":\"\",\"additionalData\":\"\",\"keySlot\":\"BD1\",\"emvReader\":\"iSC250\",\"terminalType\":\"22\",\"serialNumber\":\"SC011831\",\"posAppName\":\"RENBEREN_SDK_1\",\"posAppVersion\":\"010101\",\"terminalAppName\":\"INGNAR_RBA\",\"terminalAppVersion\":\"1602\"}";
            }
            catch (Exception ex)
            {
                Log.Error(" Exception: " + ex.Message);
            }
            return ssT;
        }


        /// <summary>
        /// Both card-reader requests are fixed texts, including transactionType and amount, and
        /// differ only in the prompt sentence.
        /// </summary>
        public string BuildEnableCardReaderM()
        {
            return "{\"Request\":\"EnableCardReader\",\"readers\":\"MS\",\"prompt\":\"Please Insert the card.\",\"transactionType\":\"SALE\",\"amount\":\"16.00\"}";
        }

        public string BuildEnableCardReaderS()
        {
            return "{\"Request\":\"EnableCardReader\",\"readers\":\"MS\",\"prompt\":\"Please Swipe the card.\",\"transactionType\":\"SALE\",\"amount\":\"16.00\"}";
        }



        /// <summary>
        /// Flattens the auth request held in jsonAuthRequest into one object by splicing together
        /// the bodies of its deviceInfo, header, merchantData and transactionData properties; any
        /// other top-level property is skipped. A null or empty jsonAuthRequest returns an empty
        /// string, and unparsable text throws from JObject.Parse.
        /// </summary>
        public string BuildJsonFromAuthRequest()
        {
            string jstr = "";

            if (!string.IsNullOrEmpty(jsonAuthRequest))
            {
                JObject jsonObject = JObject.Parse(jsonAuthRequest);

                StringBuilder sb = new StringBuilder();
                // The two leading spaces stay at the start of the returned text, before the
                // opening brace.
                sb.Append("  ");

                // assuming json object is well formed
                sb.Append("{");
                // Properties are visited in document order. Only transactionData closes the object
                // with a brace, while the others append a comma, so the output is a complete
                // object only when transactionData exists and comes after the other three.
                // Example: {"header":{"a":1},"transactionData":{"b":2}} yields the a field, a
                // comma, the b field and a closing brace, keeping the line breaks and indentation
                // of JObject.ToString.
                foreach (var prop in jsonObject)
                {
                    switch (prop.Key)
                    {
                        case "deviceInfo":
                            jstr = prop.Value.ToString();
                            // Removing the first and last characters strips the braces from the
                            // object's ToString text, leaving its fields and surrounding line
                            // breaks; this relies on the value being a JSON object.
                            jstr = jstr.Remove(0, 1);
                            jstr = jstr.Remove(jstr.Length - 1);
                            sb.Append(jstr).Append(',');
                            break;
                        case "header":
                        case "merchantData":
                            jstr = prop.Value.ToString();
                            jstr = jstr.Remove(0, 1);
                            jstr = jstr.Remove(jstr.Length - 1);
                            sb.Append(jstr).Append(',');
                            break;
                        case "transactionData":
                            jstr = prop.Value.ToString();
                            jstr = jstr.Remove(0, 1);
                            jstr = jstr.Remove(jstr.Length - 1);
                            sb.Append(jstr).Append('}');
                            break;


                    }
                }

                jstr = sb.ToString();
            }
            return jstr;
        }

    }
}
