/*
 * Holds the shared static state for one POS transaction and the members that turn it into outgoing
 * JSON or shut the server down. That state includes stored request and response JSON, card,
 * merchant and device values, counters, reader settings and last-transaction display values.
 * BuildJsonFromAuthRequestTC merges the sections of the stored auth request into one flat object
 * text. BuildJsonFromEMVData combines the stored EMV data, device info, posData and
 * posAdditionalData into a host request string. Dispose releases the timer, TLS stream, client and
 * listener once, guarded by _isDisposed.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security;
using System.Security.Authentication;

namespace SdkWsWrapper.pos.ws
{
    /// <summary>
    /// Summary description for PosSdkWebSocketServer
    /// </summary>
    ///
    internal partial class PosSdkWebSocketServer : IDisposable
    {
        // ** Private Fields ** //

        private static readonly ILog Log = LogManager.GetLogger(typeof(PosSdkWebSocketServer));

        /// <summary>
        /// Read by BuildJsonFromAuthRequestTC, which returns an empty string while this is empty.
        /// </summary>
        public static string jsonAuthRequest = "";
        public static string jsonAuthResponse = "";
        public static string jsonReversalRequest = "";
        public static string jsonReversalResponse = "";
        public static int insertCount = 0;
        public static bool damagedCard = false;
        public static string strStin = "";
        public static string strBankId = "";
        public static string strMid = "";
        public static string strTid = "";
        public static string strAccountId = "";
        public static string strTip = "";
        public static string strMerchatDba = "";
        public static string strManualMode = "0";
        public static string strDeviceInfo = "";
        public static string strMerchantDba = "";
        public static string strCompanyId = "";
        public static string strAuthCode = "";
        public static string strPartialApproval = "0";
        public static string strCVM = "";
        public static string strPosEntryCode = "";
        public static int backwardCount = 0;
        public static int swipeCount = 0;
        public static int problemCount = 0;
        public static int intTimerCount = 0;
        public static int intTimerCountNull = 0;
        public static string strCardBrand = "";
        public static string strFallbackMSD = "";
        public static string strFallback = "0";
        /// <summary>
        /// Read by BuildJsonFromEMVData, which expects a JSON object holding tagsList, KSN,
        /// trackData, ExpDate, serialNumber, posAppName, posAppVersion and terminalAppName.
        /// </summary>
        public static string jsonEMVData = "";
        public static string strKeySlot = "";
        /// <summary>
        /// Volatile makes each read see the latest write from another thread without a lock, but
        /// compound updates such as test-then-set are still not atomic.
        /// </summary>
        public static volatile bool TFlagActive = false;
        public static volatile bool TComplete = false;
        public static string strRequestType = "";
        public static string strPosAdditionalData = "";
        public static string transIdFromAuthResponse = "";
        public static bool cardRemoved = false;
        public static bool settleRspFlag = false;
        /// <summary>
        /// Volatile for the same cross-thread visibility as TFlagActive and TComplete.
        /// </summary>
        public static volatile bool cardDataFlag = false;

      
        private static X509Certificate2 serverCertificate = null;
        private static X509Certificate sCert = null;
        private static string receiptData = "";
        private static string strSigFlag = "";
        private static string strSigLine = "";
        private static string strWsIp = "";
        private static string strWsPort = "";

        public static bool countFlag = false;

        // for getting contactless readers configuration values
        public static volatile string strReaders = "";
        public static string strVisa = "1";
        public static string strVISA = "1";
        public static string strMC = "1";
        public static string strDISC = "1";
        public static string strAMEX = "1";
        public static string gReaders = "";
        public static string gPrompt = "";
        public static string authResponseTC = "";

        // to store last trans info to display on merchant screen
        public static string lastTT = "";
        public static string lastStin = "";
        public static string lastTST = "";
        public static string lastAmount = "";

        public static string strErrorCode = "NO";

        public static string cardHolderName = "";

        /// <summary>
        /// Returns an empty string when jsonAuthRequest is empty; a jsonAuthRequest that is not a
        /// JSON object makes JObject.Parse throw to the caller.
        /// </summary>
        public string BuildJsonFromAuthRequestTC()
        {
            string strJson = "";
            if (!string.IsNullOrEmpty(jsonAuthRequest))
            {
                JObject osPosAuthRequestJson = JObject.Parse(jsonAuthRequest);
                StringBuilder sbEmvMerchantRequest = new StringBuilder();
                // The text starts with two spaces before the opening brace, so callers receive a
                // padded string.
                sbEmvMerchantRequest.Append("  ");
                sbEmvMerchantRequest.Append("{");
                // Properties are visited in their order in the source JSON, so the output follows
                // that order too.
                foreach (var obj in osPosAuthRequestJson)
                {
                    // Keys other than these four are skipped. The closing brace comes only from
                    // transactionData, so the result is one complete object only when
                    // transactionData is present and is the last of the four.
                    switch (obj.Key)
                    {
                        case "deviceInfo":
                            strJson = obj.Value.ToString();
                            // Removing the first and last character strips the braces of the
                            // nested object's text. For example, {"mid":"1"} becomes the indented
                            // line "mid": "1" with its line breaks, which is then spliced into the
                            // outer object.
                            strJson = strJson.Remove(0, 1);
                            strJson = strJson.Remove(strJson.Length - 1);
                            // The comma separates this section's properties from the next section.
                            sbEmvMerchantRequest.Append(strJson).Append(',');
                            break;
                        case "header":
                            strJson = obj.Value.ToString();
                            strJson = strJson.Remove(0, 1);
                            strJson = strJson.Remove(strJson.Length - 1);
                            sbEmvMerchantRequest.Append(strJson).Append(',');
                            break;

                        case "merchantData":
                            strJson = obj.Value.ToString();
                            strJson = strJson.Remove(0, 1);
                            strJson = strJson.Remove(strJson.Length - 1);
                            sbEmvMerchantRequest.Append(strJson).Append(',');
                            break;
                        case "transactionData":
                            strJson = obj.Value.ToString();
                            strJson = strJson.Remove(0, 1);
                            strJson = strJson.Remove(strJson.Length - 1);
                            sbEmvMerchantRequest.Append(strJson).Append('}');
                            break;
                    }
                }
                strJson = sbEmvMerchantRequest.ToString();
            }
            return strJson;
        }

        /// <summary>
        ///     Converts image file to array of byte.
        /// </summary>
        /// <param name="img">Signature image.</param>
        /// <returns>Array of byte to be included to the request call.</returns>
        public static byte[] ImageToByte(Image img)
        {
            // ImageConverter encodes the image into a byte array, which is what the signature
            // request carries.
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        public static void CreateReceiptFile(string strReceiptData, string strFilename)
        {
            // Passing false overwrites any existing file instead of appending. The using block
            // flushes and closes the file even if the write throws.
            using (StreamWriter outputFile = new StreamWriter(strFilename, false))
            {
                // WriteLine adds a line terminator after the receipt text.
                outputFile.WriteLine(strReceiptData);
            }
        }

        //JSon conversion as per Merchang Config.
        public string BuildJsonFromEMVData()
        {
            string strTagList = "";
            // Stays empty, and is returned as such, when jsonEMVData is empty or when building the
            // request throws.
            string strEmvMerchantRequest = "";

            if (!string.IsNullOrEmpty(jsonEMVData))
            {

                JObject osEmvOtherData = JObject.Parse(jsonEMVData);
                // This runs outside the try, so a malformed jsonEMVData or a missing tagsList key
                // throws to the caller instead of being logged.
                strTagList = osEmvOtherData["tagsList"].ToString();

                try
                {
                    // strDeviceInfo must be a JSON object with TERM and APP_VER. A parse failure
                    // or a missing key is caught below, and the method then returns an empty
                    // string.
                    JObject osDeviceInfo = JObject.Parse(strDeviceInfo);
                    // Values are joined as plain strings. Identifiers come from posAdditionalData
                    // and transaction fields from posData. Card and application fields come from
                    // the EMV data and reader fields from device info. Most remaining fields are
                    // fixed literals, such as terminalType 22 and posEntryCode 3. A missing EMV or
                    // device key gives null, and the ToString call on it throws a
                    // NullReferenceException that is caught below.
                    strEmvMerchantRequest = "{\"Request\":\"Host\"," +
                        "\"companyId\":\"" + strCompanyId + "\"," +
                        "\"transactionType\":\"" + posData["transactionType"] + "\"," +
                        "\"transactionSuperType\":\"" + posData["transactionSuperType"] + "\"," +
                        "\"mid\":\"" + posAdditionalData["mid"] + "\"," +
                        "\"tid\":\"" + posAdditionalData["tid"] + "\"," +
                        "\"bankId\":\"" + posAdditionalData["bankId"] + "\"," +
                        "\"accountId\":\"" + posData["accountId"] + "\"," +
                        "\"merchantDBA\":\"" + strMerchantDba + "\"," +
                        "\"transId\":\"" + posAdditionalData["transId"] + "\"," +

                        //C2P additional data
                        "\"reversalType\":\"" + "" + "\"," +
                        "\"purchaseId\":\"0\"," +
                        "\"authCode\":\"" + "" + "\"," +
                        "\"partialApproval\":\"" + "0" + "\"," +
                        "\"nmiCode\":\"" + "0" + "\"," +
                        "\"stin\":\"" + strStin + "\"," +

                        "\"amount\":\"" + posData["amount"] + "\"," +
                        "\"adjustedAmount\":\"" + "" + "\"," +
                        "\"tax\":\"" + "" + "\"," +
                        "\"tip\":\"" + "" + "\"," +
                        "\"convenienceFee\":\"" + "" + "\"," +
                        "\"serviceCharge\":\"" + "" + "\"," +
                        "\"cashBack\":\"0\"," +
                        "\"cat_indicator\":\"0\"," +
                        "\"saf_indicator\":\"0\"," +
                        "\"taxFlag\":\"0\"," +
                        "\"fallback\":\"0\"," +
                        "\"purchaseCard\":\"0\"," +
                        "\"zipCode\":\"" + "" + "\"," +
                        "\"street\":\"" + "" + "\"," +
                        "\"additionalData\":\"" + "" + "\"," +

                        //Track
                        "\"keySlot\":\"" + strKeySlot + "\"," +
                        "\"KSN\":\"" + osEmvOtherData["KSN"].ToString() + "\"," +
                        "\"pin\":\"" + "" + "\"," +
                        "\"trackData\":\"" + osEmvOtherData["trackData"].ToString() + "\"," +
                        "\"terminalType\":\"" + "22" + "\"," +
                        "\"expDate\":\"" + osEmvOtherData["ExpDate"].ToString() + "\"," +
                        "\"emvReader\":\"" + osDeviceInfo["TERM"].ToString() + "\"," +
                        "\"serialNumber\":\"" + osEmvOtherData["serialNumber"].ToString() + "\"," +
                        "\"posEntryCode\":\"3\"," +
                        "\"posAppName\":\"" + osEmvOtherData["posAppName"].ToString() + "\"," +
                        "\"posAppVersion\":\"" + osEmvOtherData["posAppVersion"].ToString() + "\"," +
                        "\"terminalAppName\":\"" + osEmvOtherData["terminalAppName"].ToString() + "\"," +
                        "\"terminalAppVersion\":\"" + osDeviceInfo["APP_VER"].ToString() + "\"}";
                }
                catch (Exception e)
                {
                    // Only the message is logged, and strEmvMerchantRequest keeps its empty value
                    // because the assignment never completed.
                    Log.Error(" Exception: " + e.Message);
                }
            }

            return strEmvMerchantRequest;
        }

        private void ClearTransaction()
        {
            // Assigning a new dictionary, rather than clearing the old one, leaves any other
            // reference to the previous responses with its contents intact.
            remoteResponse = new Dictionary<string, string>();
        }

        /// <summary>
        /// Release unmanaged resources
        /// </summary>
        public bool IsDisposed { get { return _isDisposed; } }

        /// <summary>
        /// Safe to call more than once: later calls find _isDisposed set and do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed != true) {
                // The flag is set before cleanup starts, so a cleanup step that throws is not
                // retried by a later call.
                _isDisposed = true;
                // All release steps share one try, so an exception in an early step skips every
                // step after it.
                try {
                    // The timer is disposed first, so it is no longer running while the connection
                    // objects it may use are closed.
                    timerUnsentFiles?.Dispose();

                    // The TLS stream is closed before the TcpClient that carries it.
                    if (sslStream != null) { 
                        sslStream.Close(); sslStream.Dispose(); 
                    }

                    if(client != null)
                        client.Close(); 
                                     
                    if (server != null) {
                        // server.Server is the listener's underlying Socket. It is closed before
                        // Stop so the listening socket is released.
                        if (server.Server != null)
                            server.Server.Close();
                        server.Stop();
                    }
                } catch (Exception ex) {
                    Log.Error(ex);
                }
                // Logged even when cleanup threw, because the catch only records the exception.
                Log.Info("Web Server disposed");
            }
        }
    }
}
