/*
 * Posts a JSON payload to a REST endpoint and flattens the JSON reply into a string dictionary.
 * SendRequest builds a WebClientRest with a timeout, an optional proxy and a URL taken from
 * configuration, then uploads the payload. It logs the reply with sensitive values masked and
 * passes it to JsonAuthToDictionary, which deserialises an AuthResponse and hands it to
 * ParseAuthResponse. Every failure on that path is logged and returned to the caller as null
 * rather than thrown.
 */
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using SdkRemote.remote;
using log4net;
using System.Runtime.Serialization;

using RENBEREN.Device.Data;

namespace SdkRemote.remote.rest
{
    /// <summary>
    /// WebClient subclass whose only change is to copy Timeout, in milliseconds, onto each
    /// WebRequest it creates.
    /// </summary>
    class WebClientRest : WebClient
    {
        public int Timeout { get; set; }
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest wr = base.GetWebRequest(address);
            wr.Timeout = Timeout;
            return wr;
        }
    }
    public class RemoteClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteClient));
        /// <summary>
        /// Static, so it is shared by all callers; SendRequest sets it to true on every call.
        /// </summary>
        public static bool TCFlag { get; set; }

        /// <summary>
        /// SendRequest builds one of these per call, so log4net is reconfigured on every request.
        /// </summary>
        public RemoteClient()
        {
            // To configure XmlConfigurator
            XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        /// <summary>
        /// Returns an empty string when the key is absent or its value is null or empty, so callers
        /// only need to test for empty.
        /// </summary>
        public static string GetAppSetting(Configuration config, string key)
        {
            KeyValueConfigurationElement element = config.AppSettings.Settings[key];
            if (element != null)
            {
                string value = element.Value;
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns null when the reply is empty, when deserialisation yields nothing, or when any
        /// exception occurs, so callers must check for null.
        /// </summary>
        public static Dictionary<string, string> SendRequest(string data)
        {
            Log.Debug(data);
            // The replacement is case-sensitive and covers the whole payload, so every occurrence
            // of Refund, in keys and values alike, is sent as RETURN.
            if (data.Contains("Refund"))
            {
                data = data.Replace("Refund", "RETURN");
            }

            WebClientRest _webClientRest = new WebClientRest();

            TCFlag = true;
            // The timeout is in milliseconds, so a request with no response within 60 seconds
            // fails with a WebException and the method returns null.
            _webClientRest.Timeout = 60000;
            _webClientRest.Headers[HttpRequestHeader.ContentType] = "application/json";
            try
            {
                Configuration config = null;
                String exelocation = new RemoteClient().GetType().Assembly.Location;
                try
                {
                    // A failure here is swallowed and leaves config null, so the URL below keeps
                    // the DEV setting.
                    config = ConfigurationManager.OpenExeConfiguration(exelocation);
                }
                catch (Exception)
                {
                }
                // Proxy settings come from the running application's configuration, not from the
                // assembly configuration opened above.
                var appSetting = ConfigurationManager.AppSettings;
                string Ip = appSetting["ProxyIp"];
                string Port = appSetting["ProxyPort"];
                int port;
                // A proxy is used only when ProxyPort parses as an integer; a missing or
                // non-numeric port means a direct connection. Once the parse succeeds Port is
                // non-null, so the inner check in effect tests only Ip.
                if (Int32.TryParse(Port, out port))
                {
                    if (Ip != null && Port != null)
                    {
                        ICredentials credentials = CredentialCache.DefaultCredentials;
                        IWebProxy _proxy = new WebProxy(Ip, port);

                        _proxy.Credentials = credentials;

                        if (_proxy != null)
                        {
                            _webClientRest.Proxy = _proxy;
                            Log.Info("Proxy Present>>>" + DateTime.Now + ">>" + Ip + ":" + port);
                        }
                    }
                }
                else
                {
                    Log.Info(DateTime.Now + ">>Proxy is Not Present");
                }

                #region WsDropDown
                // Precedence: RestServiceURL from the opened configuration comes first, then the
                // QA setting when that key is empty or absent. The DEV setting is used only when
                // the configuration could not be opened.
                string URL = SdkRemote.Properties.Settings.Default.RestServiceURL_DEV;
                if (config != null)
                {
                    URL = GetAppSetting(config, "RestServiceURL");
                    if (URL == "")
                    {
                        URL = SdkRemote.Properties.Settings.Default.RestServiceURL_QA;
                    }
                    Log.Info("WS Request to Remote:URL>>>" + DateTime.Now + ">>" + URL);
                }
                #endregion
                Log.Info("WS Request to Remote:SendRequest>>>");
                Log.Debug("WS Request to Remote:SendRequest>>>" + data);
                // A synchronous POST that returns the response body; a non-success HTTP status
                // surfaces as a WebException, which is caught below.
                String returnValue = _webClientRest.UploadString(URL, "POST", data);

                // Before logging, the values of the certpasspwd, certfile, certkeys and Token JSON
                // properties are replaced by ****; returnValue itself is parsed unchanged.
                string logstring = Regex.Replace(returnValue, "\"(certpasspwd|certfile|certkeys|Token)\"\\s*:\\s*\"[^\"]*\"", "\"$1\":\"****\"");
                Log.Info("WS Response from Remote received>>>");
                Log.Debug("WS Response from Remote:>>>" + logstring);
                if ((returnValue != null) && (!returnValue.Equals("")))
                {
                    return JsonAuthToDictionary(returnValue);
                }
                return null;
            }
            catch (SerializationException ex)
            {
                Log.Error("Serialization Exception in rest service request.", ex);
                return null;
            }

            catch (WebException e)
            {
                Log.Error("Web Exception in rest service request.", e);
                return null;
            }

            catch (Exception ex)
            {
                // This also catches FormatException from the hex or Base64 decoding in
                // ParseAuthResponse and ArgumentException from a duplicate dictionary key.
                Log.Error("Exception in rest service request.", ex);
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns.
                _webClientRest.Dispose();
            }
        }

        /// <summary>
        /// Appends one line to a file whose name starts with the current date as yyyyMMdd, so each
        /// day gets a new file; the directory is created first if needed.
        /// </summary>
        public static void WriteToLog(String strLog)
        {
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\@files\WsWrapperLog\");
                using (StreamWriter outputFile = new StreamWriter(@"C:\@files\WsWrapperLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                {
                    outputFile.WriteLine(strLog);
                }
            }
            catch (Exception e)
            {
                // Retries once by writing only the exception message; an error in that retry is
                // swallowed, so the method never throws.
                try
                {
                    using (StreamWriter outputFile = new StreamWriter(@"C:\@files\WsWrapperLog\" + System.DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                    {
                        outputFile.WriteLine("Exception: " + e.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Reads the text as UTF-8 and matches JSON keys to DataMember names; malformed JSON throws
        /// SerializationException to the caller.
        /// </summary>
        public static Dictionary<string, string> JsonAuthToDictionary(string jsnstr)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(AuthResponse));
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsnstr));
            // The as-cast gives null instead of throwing, and ParseAuthResponse returns null for
            // it.
            AuthResponse authrespObj = ser.ReadObject(stream) as AuthResponse;
            return ParseAuthResponse(authrespObj);

        }

        /// <summary>
        /// Adds EMV tags first, keyed by tag name, then each listed top-level field under its own
        /// name. A field is skipped when it is null, empty or whitespace, so an absent key means no
        /// usable value.
        /// </summary>
        public static Dictionary<string, string> ParseAuthResponse(AuthResponse authresponse)
        {
            if (authresponse == null)
                return null;
            Dictionary<string, string> authapidictionary = new Dictionary<string, string>();

            #region TLVParsing
            DeviceDataContracts.EMVTags _emvTags = authresponse.emvTags;
            if (_emvTags != null)
            {
                if (_emvTags.tag != null)
                {
                    var taglist = _emvTags.tag;

                    // Apart from the tag 8A case below, only a tag's first occurrence is kept and
                    // later duplicates are ignored.
                    foreach (DeviceDataContracts.EMVTag tagitem in taglist)
                    {
                        // Tag 8A with a four-character value is read as two hex pairs, each
                        // becoming one character: 3030 becomes 00. It is added without a duplicate
                        // check, so a second such 8A makes Add throw.
                        if (tagitem.tag.Equals("8A") && tagitem.value.Length == 4)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < tagitem.value.Length; i += 2)
                            {
                                string hs = tagitem.value.Substring(i, 2);
                                sb.Append(Convert.ToChar(Convert.ToUInt32(hs, 16)));
                            }
                            authapidictionary.Add(tagitem.tag, sb.ToString());
                        }
                        else if (!authapidictionary.ContainsKey(tagitem.tag))
                            authapidictionary.Add(tagitem.tag, tagitem.value);
                        // For tags 91, 71 and 72 the item's length is also stored under the tag
                        // name plus L, for example 91L, and only the first length seen is kept.
                        if (tagitem.tag.Equals("91") && !authapidictionary.ContainsKey("91L"))
                            authapidictionary.Add("91L", tagitem.length);
                        else
                            if (tagitem.tag.Equals("71") && !authapidictionary.ContainsKey("71L"))
                            authapidictionary.Add("71L", tagitem.length);
                        else
                                if (tagitem.tag.Equals("72") && !authapidictionary.ContainsKey("72L"))
                            authapidictionary.Add("72L", tagitem.length);
                    }
                }
            }
            #endregion TLVPArsing

            if (!(String.IsNullOrWhiteSpace(authresponse.CompanyId)))
                authapidictionary.Add("CompanyId", authresponse.CompanyId);

            if (!(String.IsNullOrWhiteSpace(authresponse.OriginalAuthAmount)))
                authapidictionary.Add("OriginalAuthAmount", authresponse.OriginalAuthAmount);

            if (!(String.IsNullOrWhiteSpace(authresponse.PartialAuth)))
                authapidictionary.Add("PartialAuth", authresponse.PartialAuth);

            if (!(String.IsNullOrWhiteSpace(authresponse.AuthAmount)))
                authapidictionary.Add("AuthAmount", authresponse.AuthAmount);
            if (!(String.IsNullOrWhiteSpace(authresponse.RemainingAmount)))
                authapidictionary.Add("RemainingAmount", authresponse.RemainingAmount);
            if (!(String.IsNullOrWhiteSpace(authresponse.ApprovalCode)))
                authapidictionary.Add("ApprovalCode", authresponse.ApprovalCode);
            if (!(String.IsNullOrWhiteSpace(authresponse.Auth_Response)))
                authapidictionary.Add("Auth_Response", authresponse.Auth_Response);
            if (!(String.IsNullOrWhiteSpace(authresponse.MaskedPan)))
                authapidictionary.Add("MaskedPan", authresponse.MaskedPan);
            if (!(String.IsNullOrWhiteSpace(authresponse.Token)))
                authapidictionary.Add("Token", authresponse.Token);
            if (!(String.IsNullOrWhiteSpace(authresponse.Status)))
                authapidictionary.Add("Status", authresponse.Status);
            if (!(String.IsNullOrWhiteSpace(authresponse.ErrorText)))
                authapidictionary.Add("ErrorText", authresponse.ErrorText);
            if (!(String.IsNullOrWhiteSpace(authresponse.AvsResponse)))
                authapidictionary.Add("AvsResponse", authresponse.AvsResponse);
            if (!(String.IsNullOrWhiteSpace(authresponse.Cvv2Response)))
                authapidictionary.Add("Cvv2Response", authresponse.Cvv2Response);
            if (!(String.IsNullOrWhiteSpace(authresponse.Stin)))
                authapidictionary.Add("Stin", authresponse.Stin);

            if (!(String.IsNullOrWhiteSpace(authresponse.TransId)))
                authapidictionary.Add("TransId", authresponse.TransId);
            if (!(String.IsNullOrWhiteSpace(authresponse.AdditionalData)))
            {
                // The value arrives Base64-encoded and is stored as its UTF-8 text; invalid Base64
                // throws FormatException.
                byte[] decoded = Convert.FromBase64String(authresponse.AdditionalData);
                string str = System.Text.Encoding.UTF8.GetString(decoded);
                authapidictionary.Add("AdditionalData", str);
            }
            if (!(String.IsNullOrWhiteSpace(authresponse.trace_stin)))
                authapidictionary.Add("trace_stin", authresponse.trace_stin);

            if (!(String.IsNullOrWhiteSpace(authresponse.ActionCode)))
                authapidictionary.Add("ActionCode", authresponse.ActionCode);

            if (!(String.IsNullOrWhiteSpace(authresponse.AmountOutstanding)))
                authapidictionary.Add("AmountOutstanding", authresponse.AmountOutstanding);
            if (!(String.IsNullOrWhiteSpace(authresponse.CardType)))
                authapidictionary.Add("CardType", authresponse.CardType);
            if (!(String.IsNullOrWhiteSpace(authresponse.downgraded)))
                authapidictionary.Add("downgraded", authresponse.downgraded);
            if (!(String.IsNullOrWhiteSpace(authresponse.certfile)))
                authapidictionary.Add("certfile", authresponse.certfile);
            if (!(String.IsNullOrWhiteSpace(authresponse.certpasspwd)))
                authapidictionary.Add("certpasspwd", authresponse.certpasspwd);

            return authapidictionary;
        }
    }
}
