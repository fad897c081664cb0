/*
 * Builds the JSON request strings sent to the card-reader SDK, checks whether a string parses as
 * JSON, logs and forwards SDK responses to ProcessSDKResponseMessage, and writes raw bytes to the
 * client over sslStream. RequestStop shuts the server down in a fixed order: it stops the
 * unsent-files timer, spins until TComplete and processingUnsentFiles are both false, then
 * disposes.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace SdkWsWrapper.pos.ws
{
    partial class PosSdkWebSocketServer : IDisposable
    {
        public void RequestStop()
        {
            // Set before the waits so other code reading _stopRequested sees the shutdown while
            // this thread spins.
            _stopRequested = true;
            // Stop the unsent-files timer so that ProcessUnsentFiles() can not get triggered again
            timerUnsentFiles.Change(Timeout.Infinite, Timeout.Infinite);

            // Both loops are empty busy-waits, so this thread stays in them until other threads
            // clear the flags.
            while (TComplete)     // Before closing, wait until no transaction is active ...
            {
            }
            while (processingUnsentFiles) //... and until a running ProcessUnsentFiles() has finished
            {
            }

            // By this point TComplete is false, so this always logs false.
            Log.Info("Transaction completed - TComplete flag- " + TComplete);
            Dispose();

        }

        /// <summary>
        /// Every caller-supplied value goes through JsonString, so quotes or backslashes in the
        /// prompt cannot break the JSON.
        /// </summary>
        public string BuildEnableCardReader(string TT, string Amt, String prompt, string readers) // For general use
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\","
                + "\"Readers\":" + JsonString(readers) + ",\"Prompt\":" + JsonString(prompt) + ",\"transactionType\":" + JsonString(TT) + ",\"amount\":" + JsonString(Amt) + "}";
        }
        /// <summary>
        /// Same as BuildEnableCardReader, with an added "fallback":"1" field.
        /// </summary>
        public string BuildEnableCardReaderF(string TT, string Amt, String prompt, string readers) // For fallback
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\","
                + "\"Readers\":" + JsonString(readers) + ",\"Prompt\":" + JsonString(prompt) + ",\"transactionType\":" + JsonString(TT) + ",\"fallback\":\"1\",\"amount\":" + JsonString(Amt) + "}";
        }

        public string BuildGetStatus()
        {
            return "{\"Request\":\"TerminalStatus\",\"RequestType\":\"System\"}";
        }

        public string BuildEnableCardReaderMSD(string TT, string Amt)
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\",\"Readers\":\"MS\",\"Prompt\":\"Chip Card - Please Insert\",\"transactionType\":" + JsonString(TT) + ",\"amount\":" + JsonString(Amt) + "}";

        }

        public string BuildEnableCardReaderMSF(string TT, string Amt)
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\",\"Readers\":\"M\",\"Prompt\":\"Please Swipe Card\",\"transactionType\":" + JsonString(TT) + ",\"fallback\":\"1\",\"amount\":" + JsonString(Amt) + "}";
        }

        public string BuildEnableCardReaderSwipe(string TT, string Amt)
        {
            // Unlike the other builders, readers and prompt come from posData rather than from
            // parameters.
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\",\"Readers\":" + JsonString(posData["readers"]) + ",\"Prompt\":" + JsonString(posData["prompt"]) + ",\"transactionType\":" + JsonString(TT) + ",\"fallback\":\"1\",\"amount\":" + JsonString(Amt) + "}";
        }

        public string BuildEnableCardReaderMS(string TT, string Amt)
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\",\"Readers\":\"MS\",\"Prompt\":\"Please Swipe Card\",\"transactionType\":" + JsonString(TT) + ",\"amount\":" + JsonString(Amt) + "}";
        }


        public bool ValidateJSON(string s)
        {
            try
            {
                JToken.Parse(s);
                return true;
            }
            catch (JsonReaderException ex)
            {
                Log.Error(" Exception in ValidateJson: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Quotes and escapes a value as a JSON string literal, for example an amount of 10.00
        /// becomes "10.00" with its quotes. A null value becomes an empty string first, so the
        /// result is "" rather than null.
        /// </summary>
        private static string JsonString(object value)
        {
            return JsonConvert.ToString(Convert.ToString(value));
        }

        /// <summary>
        /// All field values are fixed literals, so the result is the same on every call.
        /// </summary>
        public string BuildPosSigRequest()
        {
            return "{\"Request\":\"" + "EnableSignatureCapture" + "\",\"RequestType\":\"" + "SignatureCapture"
                    + "\",\"File\":\"" + "SIGN.K3Z" + "\",\"ElementType\":\"" + "T" + "\",\"TextElementId\":\"" + "PROMPTLINE1" + "\",\"Prompt\":\"" + "Sign and press OK" + "\"}";
        }

        public string BuildCardDisplay704(String TT, String Amt)
        {
            return "{\"Request\":\"EnableCardReaders\",\"RequestType\":\"MSR\",\"Readers\":\"MS\",\"Prompt\":\"Call Issuer\",\"transactionType\":" + JsonString(TT) + ",\"amount\":" + JsonString(Amt) + "}";
        }



      #region SDK response Processing
        public void SendServerResponse(String resp) // To process responses from SDK
        {

            Log.Info("Enter");
            // The full response goes to the debug log only when it lacks "InitialEMVData", so
            // responses containing that text are never logged in full.
            if (resp.LastIndexOf("InitialEMVData") == -1)
            {
                Log.Info("SDK RESPONSE>>>InitialEMVData");
                Log.Debug("SDK RESPONSE>>>" + resp);
            }
            // Only IndexOutOfRangeException is caught here; any other exception from processing
            // reaches the caller.
            try
            {
                ProcessSDKResponseMessage(resp);
            }
            catch (IndexOutOfRangeException ioore)
            {
                Log.Error(" Exception in SendServerResponse: " + ioore.Message);
            }
            Log.Info("Exit");
        }
        #endregion

        private void sendMessage(byte[] data)
        {
            Log.Info("Enter");

            string text = Encoding.UTF8.GetString(data);
            Log.Info(String.Format("Sending message to web socket client: {0}", text));
            try
            {
                // A write failure is logged and swallowed, so the caller gets no sign that the
                // message was not sent.
                sslStream.Write(data, 0, data.Length);
                // Each send blocks the calling thread for a further 100 ms after the write.
                Thread.Sleep(100);
            }
            catch (Exception exce)
            {
                Log.Error("Exception in Sending Message to POS: " + exce.Message);
            }

            Log.Info("Exit");
        }
    }
}
