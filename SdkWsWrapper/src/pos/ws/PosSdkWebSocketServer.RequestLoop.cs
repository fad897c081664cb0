    /*
     * Runs a TLS WebSocket server for POS clients. StartServer fetches the certificate password
     * from the remote service, loads the server certificate and starts a TcpListener, then serves
     * one client at a time in an endless loop. The shared string encoded decides each pass: when
     * it is empty the loop accepts and TLS-authenticates a new client, and otherwise it keeps
     * reading the current one. Frames are sorted into HTTP upgrade, ping, close and JSON messages,
     * and JSON requests are dispatched by their Request field. Handlers share state through fields
     * such as posData, posAdditionalData, TComplete and TFlagActive, and pass device commands on
     * through OnWsEvent.
     */
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Net.Sockets;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Authentication;
    using System.Text;
    using log4net;
    using SdkRemote.remote.rest;
    using SdkWsWrapper.pos.events;
    using SdkWsWrapper.pos.util;
    using SdkWsWrapper.Properties;
    using SdkWsWrapper.WebSocket;
    using SdkWsWrapper.WebSocket.Requests;
    using SdkWsWrapper.WebSocket.Responses;
    using RENBEREN.Device.Util;
    using Newtonsoft.Json;
    using System.Threading;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;
    using SdkWsWrapper.Helpers;

    namespace SdkWsWrapper.pos.ws
    {
        internal partial class PosSdkWebSocketServer : IDisposable
        {
            /// <summary>
            /// Blocks its caller for the life of the server. It returns only when startup fails,
            /// when accepting fails and no client exists or the object is disposed, or when a stop
            /// is requested while TComplete is false. Everything after setup runs on the calling
            /// thread, so requests from the connected client are handled strictly one after
            /// another, each finishing before the next frame is read.
            /// </summary>
            public void StartServer()
            {
                Log.Info("Enter");
                Log.Info("WrapperService Version: " + AssemblyHelpers.GetAssemblyVersion());
                try
                {
                    // Schedules ProcessUnsentFiles to run once, 9000 ms from now. Timeout.Infinite
                    // as the period means the timer does not repeat by itself. A failure to create
                    // the timer is only logged, and startup continues without it.
                    timerUnsentFiles = new Timer(ProcessUnsentFiles, null, 9000, Timeout.Infinite);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception in creating Timer Thread: " + ex.Message);
                }

                var appSettings = ConfigurationManager.AppSettings;
                // strKeySlot is reset on each start. The merchant DBA read from config is only a
                // starting value, because an AdditionalData item that carries merchantDba
                // overwrites strMerchantDba during a transaction.
                strKeySlot = "";
                strMerchantDba = appSettings["merchantdba"];
                strCompanyId = appSettings["companyid"];
                Log.Info("Reading app.config: MerchantDba=" + strMerchantDba + "  CompanyId=" + strCompanyId);
                // WsIp must be a literal IP address, because IPAddress.Parse below throws on a
                // host name or an empty value and nothing here catches that exception.
                strWsIp = appSettings["WsIp"];
                strWsPort = appSettings["WsPort"];
                IPHostEntry ipHostInfo = Dns.Resolve(Dns.GetHostName());
                IPAddress ipAddress = IPAddress.Parse(strWsIp);

                //this is for ssl  

                //Load Server certificate 
                Log.Info("Extracting SSL.");

                // The certificate password comes from the remote service, not from config. The
                // fields built by BuildCertInfoTransactionJson are flattened to a string
                // dictionary, wrapped by Utils.CreateCertReqJson with the same leading argument 3
                // that the transaction requests use, and sent through RemoteClient.SendRequest,
                // which this method waits on before anything else happens.
                string jsonCertTransaction = BuildCertInfoTransactionJson();
                // DeserializeObject into Dictionary<string, string> needs every value in the built
                // JSON to be a scalar. A nested object or array makes Json.NET throw, and no
                // handler surrounds this call, so that exception leaves StartServer.
                var jsonCertDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonCertTransaction);
                var dataCertRequest = new Dictionary<string, string>(jsonCertDictionary);
                string jsonCertRequest = Utils.CreateCertReqJson(3, dataCertRequest);
                Dictionary<string, string> responseCert = SdkRemote.remote.rest.RemoteClient.SendRequest(jsonCertRequest);

                // Ger certificate local full path
                string certFile = ConfigurationManager.AppSettings["ServerCertFile"];

                //// Get the key certificate password from the response
                string certPassword = string.Empty;
                // Three outcomes stop startup before anything listens: no response at all, a
                // response without a non-blank certpasspwd entry, or a certificate file that
                // cannot be opened with that password. Each one logs and returns, so the caller
                // sees a normal return, and connected is not set on these paths.
                if (responseCert == null)  // check for null response
                {
                    Log.Error("NULL response from remote client. Cannot start web socket server.");
                    return;
                }
                else
                {

                    // Ger the key certificate password from the response
                    certPassword = responseCert.ContainsKey("certpasspwd") ? responseCert["certpasspwd"] : string.Empty;
                    // ContainsKey guards the lookup, so a missing certpasspwd key and a blank or
                    // whitespace value are treated the same and both end startup.
                    if (string.IsNullOrWhiteSpace(certPassword))
                    {
                        Log.Error("Certificate response does not have password. Cannot start web socket server.");
                        return;
                    }
                    else
                    {

                        // Create the certificate
                        try
                        {

                            // Create certificate object
                            serverCertificate = new X509Certificate2(certFile, certPassword);
                            // serverCertificate is kept in a field because every client accepted
                            // in the loop below is authenticated with this same certificate
                            // object.
                            Log.Info("Certificate object created");

                        }
                        catch (CryptographicException crex)
                        {
                            // Only CryptographicException is handled here. Any other exception
                            // thrown while loading the certificate file propagates out of
                            // StartServer.
                            Log.Error("SSL Object creation failed. An error with the certificate occurs ");
                            Log.Error("Exception: " + crex.Message);
                            Log.Error("Cannot start web socket server");
                            return;
                        }

                    }

                }
                // Convert.ToInt32 throws on a missing or non-numeric WsPort before the try below
                // is reached. That try catches only SocketException from Start, for example when
                // the port is already in use or the address is not local.
                server = new TcpListener(ipAddress, Convert.ToInt32(strWsPort));
                try
                {
                    server.Start();
                    // connected reports whether the listener started. It is set to false only when
                    // Start fails.
                    connected = true;
                    Log.Info("TcpListener Started");
                }
                catch (SocketException ex)
                {
                    Log.Error("Cannot start web socket server", ex);
                    Log.Error(DateTime.Now + " Exception in Server.Start(): " + ex.Message);
                    connected = false;
                    return;
                }
                Log.Info("Server is listening:" + ipAddress + ":" + Properties.Settings.Default.WsPort);
                Log.Debug("Server is listening:" + ipAddress + ":" + Properties.Settings.Default.WsPort);
                // encoded carries the last decoded frame text across iterations and also serves as
                // the connection state. When it is empty, the next pass accepts a new client. Any
                // other value, including the markers Error, ping and pong set below, means the
                // loop keeps reading from the current client. It starts empty, so the first pass
                // waits for a client.
                string encoded = "";

                // Each pass handles at most one read: accept and authenticate if needed, wait for
                // data, read once, classify the frame, then answer the handshake or dispatch a
                // JSON request. There is no thread per client, so a second POS is not accepted
                // until the first connection is dropped and encoded is reset to empty.
                while (true)
                {
                    if (string.IsNullOrEmpty(encoded))
                    {
                        try
                        {
                            // AcceptTcpClient blocks until a POS connects. The exception filter
                            // catches socket errors, and any exception once the object is
                            // disposed; other exceptions propagate while the object is live.
                            client = server.AcceptTcpClient();
                            Log.Info("A New client connected.");
                        }
                        catch (Exception ex) when (ex is SocketException || _isDisposed)
                        {
                            Log.Error("Execption:" + ex.Message);
                        }

                        // Returning here ends the server loop. client is null only if no accept
                        // has ever succeeded.
                        if (client == null || _isDisposed)
                            return;

                        // leaveInnerStreamOpen is false, so closing or disposing this SslStream
                        // also closes the client's network stream. The stream is kept in a field
                        // because the replies and WebSocketHelpers calls below write to the
                        // current sslStream.
                        sslStream = new SslStream(client.GetStream(), false);
                        // The TLS handshake is synchronous. AuthenticateAsServer is called with no
                        // client certificate requested, only TLS 1.2 allowed and no revocation
                        // check, and it blocks until the POS completes or fails the handshake.
                        try
                        {
                            // Authenticate of the server side.
                            sslStream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls12, false);
                            Log.Info("Certificate Authentication  successful.");
                        }
                        catch (ArgumentNullException ex)
                        {
                            Log.Error("ArgumentNullException: " + ex.Message);
                            if (ex.InnerException != null)
                            {
                                Log.Error("ArgumentNullException Inner Exception: " + ex.InnerException.Message);
                            }

                        }
                        catch (ArgumentException ex)
                        {

                            Log.Error("ArgumentException: " + ex.Message);

                            if (ex.InnerException != null)
                            {
                                Log.Error("ArgumentException Inner Exception: " + ex.InnerException.Message);
                            }

                        }
                        catch (AuthenticationException ex)
                        {
                            // A failed TLS handshake closes this client and continues the loop.
                            // encoded is still empty, so the next pass goes straight back to
                            // accepting a new connection.
                            Log.Error("AuthenticationException: " + ex.Message);
                            if (ex.InnerException != null)
                            {
                                Log.Error("Inner Exception: " + ex.InnerException.Message);
                            }
                            Log.Error("Authentication failed - closing the wss connection.");
                            sslStream.Close();
                            sslStream.Dispose();
                            client.Close();
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any other handshake failure is handled the same way: log it, close
                            // the stream and the socket, and return to accepting.
                            Log.Error("Exception: " + ex.Message);
                            if (ex.InnerException != null)
                            {
                                Log.Error("Inner Exception: " + ex.InnerException.Message);
                            }
                            Log.Error("Authentication failed - closing the wss connection.");
                            sslStream.Close();
                            sslStream.Dispose();
                            client.Close();
                            continue;
                        }

                    }



                    // Both buffers start empty, so the later logging of newbuffer works even when
                    // no bytes are copied into it.
                    byte[] newbuffer = new byte[0];
                    byte[] buffer = new byte[0];
                    Log.Info("Waiting for Client data");
                    Console.WriteLine("Waiting for POS Data: TFlagActive=" + TFlagActive.ToString());

                    try
                    {
                        // Polls the socket until bytes are waiting or the peer is gone; the loop
                        // has no sleep in it. A stop request ends the wait only while TComplete is
                        // false, and in that case StartServer returns.
                        while (client.Available == 0 && client.Connected)
                        {
                            if (_stopRequested && !TComplete)
                            {
                                break;
                            }
                        }
                        if (_stopRequested && !TComplete)
                            return;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from polling are only logged, and the pass carries on to the
                        // read.
                        Log.Error("Exception: " + ex.Message);
                    }
                    // The pause lets more of a frame arrive, because the read buffer below is
                    // sized from client.Available after the pause.
                    Thread.Sleep(500);

                    Log.Info("client.Connected: " + client.Connected.ToString());
                    // strPong defaults to true, which means keep the connection. Only frames
                    // recognised as close requests turn it false, and only for text that is not
                    // valid JSON does it decide whether the client is dropped.
                    bool strPong = true;

                    // -1 marks that no read has happened yet.
                    int bytesRead = -1;
                    // Available counts bytes still inside TLS records, while Read returns
                    // decrypted plaintext. So bytesRead is usually smaller than the buffer, and
                    // only the first bytesRead bytes are used below. A read failure sets encoded
                    // to Error, which keeps the current client and reads again on the next pass
                    // instead of accepting a new one.
                    if (client.Connected)
                    {
                        buffer = new byte[client.Available];
                        Log.Info("Client Data available");
                        try
                        {

                            bytesRead = sslStream.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception ex)
                        {

                            Log.Error("Exception: " + ex.Message);
                            encoded = "Error";
                            continue;
                        }

                    }
                    else
                    {
                        // A disconnected client resets encoded to empty, so the next pass blocks
                        // in AcceptTcpClient waiting for a new POS.
                        encoded = "";
                        strPong = false;
                        continue;
                    }


                    string strReqData = "";
                    Log.Info("sslStream Read bytes: " + bytesRead);
                    Console.WriteLine("Received data from POS : TFlagActive=" + TFlagActive.ToString());
                    StringBuilder sb = new StringBuilder();
                    try
                    {
                        // The bytes actually read are copied into an exactly sized newbuffer, so
                        // the header checks and logging below see no unused tail from the larger
                        // read buffer.
                        if (bytesRead != -1)
                        {
                            newbuffer = new byte[bytesRead];
                            for (int i = 0; i < bytesRead; i++)
                            {
                                newbuffer[i] = buffer[i];
                            }
                        }
                        // A read of one byte or less is not decoded and leaves both texts empty.
                        // Otherwise encoded holds the frame payload as decoded by
                        // Conversion.Decode, and strReqData holds the raw bytes read as UTF-8,
                        // which is only useful for the plain-text HTTP upgrade request.
                        if (bytesRead > 1)
                        {
                            encoded = Conversion.Decode(newbuffer);
                            strReqData = Encoding.UTF8.GetString(newbuffer);
                        }
                        else
                        {
                            encoded = "";
                            strReqData = "";
                        }


                        // Classification looks at the raw frame header. The low four bits of the
                        // first byte are the WebSocket opcode. A ping is answered at once with a
                        // pong that carries the decoded payload, and encoded is set to ping, so
                        // the loop keeps this client and reads again without dispatching anything.
                        if (bytesRead != -1 && bytesRead != 0)
                        {
                            if ((WebSocketOpCode)(newbuffer[0] & 15) == WebSocketOpCode.Ping)
                            {
                                Log.Info(string.Format("Ping received: {0}", string.Join(" ", newbuffer)));
                                WebSocketHelpers.Write(sslStream, WebSocketOpCode.Pong, Encoding.UTF8.GetBytes(encoded), true);
                                encoded = "ping";
                                continue;
                            }
                            else if (newbuffer[0] == 0x8A && newbuffer[1] == 0x80)
                            {
                                // A header that starts with 0x8A followed by 0x80 keeps strPong
                                // true, so a non-JSON frame of this shape leaves the connection
                                // open.
                                strPong = true;
                            }
                            else if ((newbuffer[0] == 0x88) && (newbuffer[1] == 0x82 || (newbuffer[1] == 0x80)))
                            {
                                // Headers that start with 0x88 and have a second byte of 0x80 or
                                // 0x82 are logged as a close request. strPong false makes the
                                // non-JSON branch at the end send a closing reply and drop the
                                // client.
                                Log.Info(string.Format("Request to close connection received. bytes: {0}", string.Join(" ", newbuffer)));
                                strPong = false;
                            }
                            else if (encoded == "\u0003Ã¨Normal Closure" || encoded == "èNormal Closure")
                            {
                                // Close requests are also recognised from the decoded text when
                                // the header bytes did not match. The text either equals one of
                                // two exact literals or contains Normal Closure anywhere.
                                Log.Info(string.Format("Request to close connection received. bytes: {0}", string.Join(" ", newbuffer)));
                                strPong = false;
                            }
                            else if (encoded.LastIndexOf("Normal Closure") != -1)
                            {
                                Log.Info(string.Format("Request to close connection received. bytes: {0}", string.Join(" ", newbuffer)));
                                strPong = false;
                            }
                            else
                            {
                                // Everything else, including ordinary text messages, counts as
                                // live traffic that keeps the connection.
                                strPong = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Indexing newbuffer[1] throws when exactly one byte was read and it was
                        // not a ping. This catch treats that, like any other failure here, as live
                        // traffic.
                        Log.Error("Exception newbuffer[]: " + ex.Message);
                        strPong = true;
                    }

                    Log.Info(string.Format("strPong: {0}", strPong));
                    Log.Info(string.Format("bytes: {0}", string.Join(" ", newbuffer)));

                    // A message starting with GET is the HTTP upgrade request that opens the
                    // WebSocket. It is answered with the 101 handshake and is not dispatched. The
                    // next pass keeps this client as long as encoded is non-empty, and a failed
                    // write below clears encoded so that a new client is accepted instead.
                    if (new Regex("^GET").IsMatch(strReqData))
                    {
                        // Key is response to Sec-WebSocket-Key Request
                        try
                        {
                            // The accept value follows the WebSocket handshake rule: the client
                            // key, concatenated with the fixed GUID, hashed with SHA-1 and
                            // Base64-encoded. The regex capture stops only at the newline, so it
                            // includes the trailing carriage return, which Trim removes. A request
                            // without the header gives an empty key, and the accept value is then
                            // built from the GUID alone. Header lines end with
                            // Environment.NewLine, which is CRLF on Windows, and an empty line
                            // ends the header block.
                            byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols" + Environment.NewLine
                                                                  + "Connection: Upgrade" + Environment.NewLine
                                                                  + "Upgrade: websocket" + Environment.NewLine
                                                                  + "Sec-WebSocket-Accept: " + Convert.ToBase64String(
                                                                      System.Security.Cryptography.SHA1.Create().ComputeHash(
                                                                          Encoding.UTF8.GetBytes(
                                                                              new Regex("Sec-WebSocket-Key: (.*)").Match(strReqData).Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
                                                                          )
                                                                      )
                                                                  ) + Environment.NewLine
                                                                   + Environment.NewLine);
                            sslStream.Write(response);
                            sslStream.Flush();
                        }
                        catch (Exception ex)
                        {
                            // If writing the handshake fails, the connection is closed and encoded
                            // is cleared, so the next pass accepts a new client.
                            Log.Error("Exception: " + ex.Message);
                            Log.Error("Exception: Upgrading Socket failed - closing the wss connection.");
                            sslStream.Close();
                            client.Close();
                            encoded = string.Empty;
                        }


                    }
                    else
                    {
                        string strCommand = "";
                        // strCommand is decoded again from the same bytes and is the text that is
                        // actually parsed into a dictionary. A decode failure is swallowed and
                        // marks the frame as live traffic.
                        if (bytesRead > 1)
                        {
                            try
                            {
                                strCommand = Conversion.Decode(newbuffer);
                            }
                            catch
                            {
                                strPong = true;
                            }
                        }
                        else
                        {
                            encoded = "";
                        }

                        Log.Info("Message from client received: ");
                        Log.Debug((string.Format("MESSAGE FROM POS>>>{0}", strCommand)));

                        // Per-message state is reset before parsing, so reader, account and
                        // auth-response values from the previous request do not carry over into
                        // this one.
                        string strAmount = "";
                        string strTransactionType = "";
                        strReaders = "";
                        string strPrompt = "";
                        string strAdditionalData = "";
                        string strTransactionSuperType = "";
                        strAccountId = "";
                        jsonAuthResponse = "";
                        if (settleRspFlag)
                        {
                            settleRspFlag = true;
                        }
                        else
                        {
                            settleRspFlag = false;
                        }
                        // For company id 3, manual mode is reset to 0 on every message, before the
                        // ManualMode field can set it again. For other ids, strManualMode keeps
                        // its last value unless the message sends one.
                        if (strCompanyId == "3")
                        {
                            strManualMode = "0";
                        }
                        cardRemoved = false;
                        // The card brand flags default to 1 for every message and are changed only
                        // by the V, M, D and A fields of that same message.
                        strVisa = "1";
                        strVISA = "1";
                        strMC = "1";
                        strDISC = "1";
                        strAMEX = "1";

                        // ValidateJSON checks the text in encoded, while the dictionary is built
                        // from strCommand; both come from Conversion.Decode of the same bytes.
                        // Only messages that pass reach the request switch. Any other text goes to
                        // the else branch, where strPong decides between closing and keeping the
                        // client.
                        if (ValidateJSON(encoded))
                        {
                            // The dictionary holds object values, so each field is read back with
                            // ToString. Nested content such as items and AdditionalData is turned
                            // back into text this way and parsed again later by Json.NET.
                            Dictionary<string, object> dictionaryJson = deserializeToDictionary(strCommand);
                            // These optional fields update shared fields only when present and
                            // non-null, so an omitted SigFlag or AdditionalData keeps the value
                            // from an earlier message.
                            if (dictionaryJson.ContainsKey("ManualMode") && dictionaryJson["ManualMode"] != null)
                            {
                                strManualMode = dictionaryJson["ManualMode"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("SigFlag") && dictionaryJson["SigFlag"] != null)
                            {
                                strSigFlag = dictionaryJson["SigFlag"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("V") && dictionaryJson["V"] != null)
                            {
                                strVISA = dictionaryJson["V"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("M") && dictionaryJson["M"] != null)
                            {
                                strMC = dictionaryJson["M"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("D") && dictionaryJson["D"] != null)
                            {
                                strDISC = dictionaryJson["D"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("A") && dictionaryJson["A"] != null)
                            {
                                strAMEX = dictionaryJson["A"].ToString();
                            }
                            if (dictionaryJson.ContainsKey("AdditionalData") && dictionaryJson["AdditionalData"] != null)
                            {
                                strPosAdditionalData = dictionaryJson["AdditionalData"].ToString();
                            }
                            string str = "TerminalStatus";
                            // A TerminalStatus event is raised for every valid JSON message before
                            // its request is handled, whatever the request type.
                            OnWsEvent(new WsEventArgs(0, str, Conversion.StringToByteArray(str)));
                            // A missing or null Request falls through to the default case, which
                            // replies that the message is not valid.
                            if (dictionaryJson.ContainsKey("Request") && dictionaryJson["Request"] != null)
                            {
                                strRequestType = dictionaryJson["Request"].ToString();
                            }
                            else
                            {
                                dictionaryJson.Add("Request", "Unknow");
                                strRequestType = "Unknown";
                            }
                            // respsb collects the reply JSON for the cases that build it piece by
                            // piece. It is created once per message, so each reply starts empty.
                            StringBuilder respsb = new StringBuilder();
                            // Any exception in a case, such as bad AdditionalData JSON or a
                            // missing key, is caught after the switch and answered with the
                            // bad-json reply. encoded stays non-empty, so the connection stays
                            // open.
                            try
                            {
                                switch (strRequestType)
                                {
                                    case "EnableCardReader":
                                        // TComplete is the busy flag. While it is set, a second
                                        // EnableCardReader or SendToHost is refused with a busy
                                        // message and nothing else changes. EnableCardReader sets
                                        // the flag and leaves it set after the case, so it is
                                        // cleared only by TransCompleteFlag, TransCancel or
                                        // GetStatus.
                                        if (TComplete)
                                        {
                                            TransactionSentResponse busyResponse = new TransactionSentResponse()
                                            {
                                                Message = "Currently processing transaction. New transaction cannot be started."
                                            };
                                            WebSocketHelpers.WriteContract(sslStream, busyResponse);
                                            break;
                                        }
                                        {
                                            // Starting a transaction clears the remote and proxy
                                            // flags and the fallback, auth and STIN strings, so
                                            // nothing from the previous card session is reused.
                                            TComplete = true;
                                            Log.Info("*********************************************************************************************************");
                                            Log.Info("***********************************NEW TRANSACTION STARTED***********************************************");
                                            Log.Info("*************************WrapperService Version= " + AssemblyHelpers.GetAssemblyVersion() + "******************************");
                                            SdkRemote.remote.rest.RemoteClient.TCFlag = false;
                                            PosClientProxy.cardDataFlag = false;
                                            strFallbackMSD = "";
                                            authResponseTC = "";
                                            strStin = "";
                                            // The amount is normalised with
                                            // AmountHelpers.FixAmount and written back into the
                                            // parsed message, so strAmount and posData hold the
                                            // normalised text.
                                            if (dictionaryJson.ContainsKey("amount") && dictionaryJson["amount"] != null)
                                            {
                                                dictionaryJson["amount"] = AmountHelpers.FixAmount(dictionaryJson["amount"].ToString());
                                                strAmount = dictionaryJson["amount"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("transactionType") && dictionaryJson["transactionType"] != null)
                                            {
                                                strTransactionType = dictionaryJson["transactionType"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("readers") && dictionaryJson["readers"] != null)
                                            {
                                                strReaders = dictionaryJson["readers"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("prompt") && dictionaryJson["prompt"] != null)
                                            {
                                                strPrompt = dictionaryJson["prompt"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("AdditionalData") && dictionaryJson["AdditionalData"] != null)
                                            {
                                                strAdditionalData = dictionaryJson["AdditionalData"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("transactionSuperType") && dictionaryJson["transactionSuperType"] != null)
                                            {
                                                strTransactionSuperType = dictionaryJson["transactionSuperType"].ToString();
                                            }

                                            if (dictionaryJson.ContainsKey("accountId") && dictionaryJson["accountId"] != null)
                                            {
                                                strAccountId = dictionaryJson["accountId"].ToString();
                                            }
                                            // posData is shared between requests, and
                                            // Dictionary.Add throws on an existing key, so each
                                            // field is removed first and then added. Every key is
                                            // written even when the message omitted it, with an
                                            // empty string as the value.
                                            if (posData.ContainsKey("transactionType"))
                                            {
                                                posData.Remove("transactionType");
                                            }
                                            posData.Add("transactionType", strTransactionType);
                                            if (posData.ContainsKey("transactionSuperType"))
                                            {
                                                posData.Remove("transactionSuperType");
                                            }
                                            posData.Add("transactionSuperType", strTransactionSuperType);
                                            if (posData.ContainsKey("amount"))
                                                posData.Remove("amount");
                                            posData.Add("amount", strAmount);
                                            if (posData.ContainsKey("readers"))
                                            {
                                                posData.Remove("readers");
                                            }
                                            posData.Add("readers", strReaders);
                                            if (posData.ContainsKey("prompt"))
                                            {
                                                posData.Remove("prompt");
                                            }
                                            posData.Add("prompt", strPrompt);
                                            if (posData.ContainsKey("accountId"))
                                            {
                                                posData.Remove("accountId");
                                            }
                                            posData.Add("accountId", strAccountId);
                                            if (posData.ContainsKey("AdditionalData"))
                                            {
                                                posData.Remove("AdditionalData");
                                            }
                                            posData.Add("AdditionalData", strAdditionalData);

                                            // Level 3 line items are deserialised from items when
                                            // present. Otherwise Level3items is cleared, so a
                                            // previous transaction's items are not sent again.
                                            if (dictionaryJson.ContainsKey("items") && dictionaryJson["items"] != null)
                                                Level3items = JsonConvert.DeserializeObject<List<Level3Item>>(dictionaryJson["items"].ToString());
                                            else
                                                Level3items = null;

                                            cardHolderName = "";

                                            strAuthCode = "";

                                            // AdditionalData must be a JSON array string. When the
                                            // message omits it, strAdditionalData is empty,
                                            // JArray.Parse throws, and the outer catch answers
                                            // with the bad-json reply.
                                            var arrayObject = JArray.Parse(strAdditionalData);
                                            // posAdditionalData is rebuilt for each transaction:
                                            // it is cleared, seeded with a fixed default for every
                                            // key, and then overridden item by item from the
                                            // array. Unlike the SendToHost seed list, this one
                                            // includes cardHolderName.
                                            posAdditionalData.Clear();
                                            posAdditionalData.Add("mid", "000003749612");
                                            posAdditionalData.Add("tid", "002");
                                            posAdditionalData.Add("bankId", "1234");
                                            posAdditionalData.Add("stin", "");
                                            posAdditionalData.Add("cashBack", "");
                                            posAdditionalData.Add("merchantdba", "");
                                            posAdditionalData.Add("transId", "");
                                            posAdditionalData.Add("authCode", "");
                                            posAdditionalData.Add("cardHolderName", "");
                                            posAdditionalData.Add("partialApproval", "0");
                                            // Each array element is an object that may carry any
                                            // subset of the keys, and elements are applied in
                                            // order, so a key given twice takes the later value.
                                            // For example, [{"tid":"5"},{"tid":"7","stin":"9"}]
                                            // ends with tid 7 and stin 9, and the other keys keep
                                            // their defaults.
                                            for (int index = 0; index < arrayObject.Count(); index++)
                                            {
                                                String itemText = arrayObject[index].ToString();
                                                var item = JObject.Parse(itemText);
                                                if (item.Property("mid") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("mid"))
                                                    {
                                                        posAdditionalData.Remove("mid");
                                                    }
                                                    posAdditionalData.Add("mid", item["mid"].ToString());
                                                }
                                                if (item.Property("tid") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("tid"))
                                                    {
                                                        posAdditionalData.Remove("tid");
                                                    }
                                                    posAdditionalData.Add("tid", item["tid"].ToString());
                                                }
                                                if (item.Property("bankId") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("bankId"))
                                                    {
                                                        posAdditionalData.Remove("bankId");
                                                    }
                                                    posAdditionalData.Add("bankId", item["bankId"].ToString());
                                                }
                                                if (item.Property("stin") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("stin"))
                                                    {
                                                        posAdditionalData.Remove("stin");
                                                    }
                                                    posAdditionalData.Add("stin", item["stin"].ToString());
                                                }
                                                if (item.Property("cashBack") != null)
                                                {
                                                    // cashBack is normalised with FixAmount, like the
                                                    // amount, before it is stored.
                                                    item["cashBack"] = AmountHelpers.FixAmount(item["cashBack"].ToString());
                                                    if (posAdditionalData.ContainsKey("cashBack"))
                                                        posAdditionalData.Remove("cashBack");
                                                    posAdditionalData.Add("cashBack", item["cashBack"].ToString());
                                                }
                                                // Several keys also update shared fields used
                                                // elsewhere. merchantDba replaces strMerchantDba,
                                                // transId sets transIdFromAuthResponse, authCode
                                                // sets strAuthCode, cardHolderName sets
                                                // cardHolderName, and partialApproval sets
                                                // strPartialApproval.
                                                if (item.Property("merchantDba") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("merchantDba"))
                                                    {
                                                        posAdditionalData.Remove("merchantDba");
                                                    }
                                                    posAdditionalData.Add("merchantDba", item["merchantDba"].ToString());
                                                    strMerchantDba = item["merchantDba"].ToString();
                                                }
                                                if (item.Property("transId") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("transId"))
                                                    {
                                                        posAdditionalData.Remove("transId");
                                                    }
                                                    posAdditionalData.Add("transId", item["transId"].ToString());
                                                    transIdFromAuthResponse = item["transId"].ToString();
                                                }
                                                if (item.Property("authCode") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("authCode"))
                                                    {
                                                        posAdditionalData.Remove("authCode");
                                                    }
                                                    posAdditionalData.Add("authCode", item["authCode"].ToString());
                                                    strAuthCode = item["authCode"].ToString();
                                                }
                                                if (item.Property("cardHolderName") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("cardHolderName"))
                                                    {
                                                        posAdditionalData.Remove("cardHolderName");
                                                    }
                                                    posAdditionalData.Add("cardHolderName", item["cardHolderName"].ToString());
                                                    cardHolderName = item["cardHolderName"].ToString();
                                                }
                                                if (item.Property("partialApproval") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("partialApproval"))
                                                    {
                                                        posAdditionalData.Remove("partialApproval");
                                                    }
                                                    posAdditionalData.Add("partialApproval", item["partialApproval"].ToString());
                                                    strPartialApproval = item["partialApproval"].ToString();
                                                }
                                            }

                                            // The POS gets a CardRead reply whose Message is the
                                            // prompt text, inserted as is. For example, the prompt
                                            // Insert Card gives the text
                                            // {"Response":"CardRead","Message":"Insert Card"},
                                            // with the two leading spaces. The text is encoded by
                                            // Conversion.EncodeMessageToSend and handed to
                                            // sendMessage.
                                            respsb.Append("  ");
                                            respsb.Append("{");
                                            respsb.Append('\"' + "Response" + '\"' + ':' + '\"' + "CardRead" + '\"').Append(',');
                                            respsb.Append('\"' + "Message" + '\"' + ':' + '\"' + strPrompt);
                                            respsb.Append("\"}");
                                            byte[] cardRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                            sendMessage(cardRespEncodedValue);
                                            // Only after the reply is sent is the device command
                                            // built from the transaction type, amount, prompt and
                                            // readers, and raised through OnWsEvent.
                                            strCommand = BuildEnableCardReaderF(strTransactionType, strAmount, strPrompt, strReaders);
                                            OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        }
                                        break;
                                    case "DisplayText":
                                        // DisplayText updates only the amount in posData and then
                                        // builds a request from the current EMV data. jsonEMVData
                                        // must already hold a JSON object with a tagsList entry;
                                        // otherwise parsing throws, and the POS gets the bad-json
                                        // reply.
                                        if (dictionaryJson.ContainsKey("amount") && dictionaryJson["amount"] != null)
                                        {
                                            dictionaryJson["amount"] = AmountHelpers.FixAmount(dictionaryJson["amount"].ToString());
                                            strAmount = dictionaryJson["amount"].ToString();
                                        }
                                        if (posData.ContainsKey("amount"))
                                            posData.Remove("amount");
                                        posData.Add("amount", strAmount);
                                        var dataDisplayText = JObject.Parse(jsonEMVData);
                                        string displayTagsList = dataDisplayText["tagsList"].ToString();
                                        string jsonEMvTransactionDisplayText = BuildJsonFromEMVData();
                                        var jsonDictionaryDisplay = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonEMvTransactionDisplayText);
                                        var dataRequestDisplay = new Dictionary<string, string>(jsonDictionaryDisplay);
                                        string jsonEmvDisplayRequest = Utils.CreateManAuthReqJson(3, dataRequestDisplay, displayTagsList);
                                        StringBuilder respbDisplay = new StringBuilder();

                                        // The POS gets a Processing Transaction reply before the
                                        // remote call starts, because SendRequest blocks this loop
                                        // until the remote service answers.
                                        respbDisplay.Append("  ");
                                        respbDisplay.Append("{");
                                        respbDisplay.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                        respbDisplay.Append('\"' + "Message" + '\"' + ':' + '\"' + "Processing Transaction");
                                        respbDisplay.Append("\"}");
                                        byte[] transRespDisplay = Conversion.EncodeMessageToSend(respbDisplay.ToString());
                                        sendMessage(transRespDisplay);

                                        // Spins while another remote request holds TFlagActive,
                                        // then holds the flag itself for the length of this
                                        // SendRequest. The refund, void and force paths use the
                                        // same wait-and-hold pattern.
                                        while (TFlagActive)
                                        {
                                        }

                                        TFlagActive = true;
                                        Log.Info("DisplayText: Send to remote");
                                        Dictionary<string, string> responseDisplayText = SdkRemote.remote.rest.RemoteClient.SendRequest(jsonEmvDisplayRequest);
                                        TFlagActive = false;
                                        Log.Info("Display Text: received response from  remote");
                                        break;
                                    case "EnableSignatureCapture":
                                        try
                                        {
                                            // strDeviceInfo must be a JSON object with a TERM
                                            // field. Only the iSC250 terminal gets the signature
                                            // command, and other terminals get a not-supported
                                            // reply. Exceptions, including a missing TERM, are
                                            // logged here and send nothing to the POS.
                                            var dataSig = JObject.Parse(strDeviceInfo);
                                            if (dataSig["TERM"].ToString() == "iSC250")
                                            {
                                                strCommand = BuildPosSigRequest();
                                                OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                            }
                                            else
                                            {
                                                StringBuilder respbSig = new StringBuilder();
                                                respbSig.Append("  ");
                                                respbSig.Append("{");
                                                respbSig.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                                respbSig.Append('\"' + "Message" + '\"' + ':' + '\"' + "Terminal not supported for signature");
                                                respbSig.Append("\"}");
                                                byte[] signatureResp = Conversion.EncodeMessageToSend(respbSig.ToString());
                                                sendMessage(signatureResp);
                                            }
                                        }
                                        catch (Exception exSig)
                                        {
                                            Log.Error(" Exception in case EnableSignatureCapture: " + exSig.Message);
                                        }
                                        break;
                                    case "ProcessTransaction":
                                        // Each of amount, ServiceFee and TotalAmount is replaced
                                        // in posData. A present, non-empty value is normalised
                                        // with FixAmount, and a missing, null or empty one is
                                        // stored as 0. For example, {"amount":""} stores amount 0,
                                        // and ServiceFee and TotalAmount become 0 as well when
                                        // they are absent.
                                        if (posData.ContainsKey("amount"))
                                            posData.Remove("amount");
                                        if (dictionaryJson.ContainsKey("amount") && dictionaryJson["amount"] != null && !string.IsNullOrEmpty(dictionaryJson["amount"].ToString()))
                                        {
                                            dictionaryJson["amount"] = AmountHelpers.FixAmount(dictionaryJson["amount"].ToString());
                                            posData.Add("amount", dictionaryJson["amount"].ToString());
                                        }
                                        else
                                            posData.Add("amount", "0");
                                        if (posData.ContainsKey("ServiceFee"))
                                            posData.Remove("ServiceFee");
                                        if (dictionaryJson.ContainsKey("ServiceFee") && dictionaryJson["ServiceFee"] != null && !string.IsNullOrEmpty(dictionaryJson["ServiceFee"].ToString()))
                                        {
                                            dictionaryJson["ServiceFee"] = AmountHelpers.FixAmount(dictionaryJson["ServiceFee"].ToString());
                                            posData.Add("ServiceFee", dictionaryJson["ServiceFee"].ToString());
                                        }
                                        else
                                            posData.Add("ServiceFee", "0");
                                        if (posData.ContainsKey("TotalAmount"))
                                            posData.Remove("TotalAmount");
                                        if (dictionaryJson.ContainsKey("TotalAmount") && dictionaryJson["TotalAmount"] != null && !string.IsNullOrEmpty(dictionaryJson["TotalAmount"].ToString()))
                                        {
                                            dictionaryJson["TotalAmount"] = AmountHelpers.FixAmount(dictionaryJson["TotalAmount"].ToString());
                                            posData.Add("TotalAmount", dictionaryJson["TotalAmount"].ToString());
                                        }
                                        else
                                            posData.Add("TotalAmount", "0");
                                        // A non-empty strFallbackMSD selects the manual amount
                                        // prompt command; otherwise the manual EMV transaction
                                        // JSON is built with argument 0. Either command is raised
                                        // through OnWsEvent, and this case sends no reply to the
                                        // POS.
                                        if (strFallbackMSD != "")
                                        {
                                            strCommand = BuildManualAmountPromptJson();
                                            OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        }
                                        else
                                        {
                                            strCommand = BuildManualEMVTransactionJson("0");
                                            OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        }
                                        break;
                                    case "SendToHost":
                                        // SendToHost uses the same busy check as EnableCardReader.
                                        // A refused request leaves existing state alone, because
                                        // the break happens before the try and its finally.
                                        if (TComplete)
                                        {
                                            TransactionSentResponse busyResponse = new TransactionSentResponse()
                                            {
                                                Message = "Currently processing transaction. New transaction cannot be started."
                                            };
                                            WebSocketHelpers.WriteContract(sslStream, busyResponse);
                                            break;
                                        }
                                        // From here on, the finally block always clears TComplete
                                        // and both transaction states, so each SendToHost runs as
                                        // one complete request whatever the outcome, a break or an
                                        // exception included.
                                        try
                                        {
                                            TComplete = true;
                                            Log.Info("*********************************************************************************************************");
                                            Log.Info("***********************************NEW TRANSACTION STARTED***********************************************");
                                            Log.Info("*************************WrapperService Version= " + AssemblyHelpers.GetAssemblyVersion() + "******************************");
                                            if (dictionaryJson.ContainsKey("amount") && dictionaryJson["amount"] != null)
                                            {
                                                dictionaryJson["amount"] = AmountHelpers.FixAmount(dictionaryJson["amount"].ToString());
                                                strAmount = dictionaryJson["amount"].ToString();
                                            }
                                            if (dictionaryJson.ContainsKey("transactionType") && dictionaryJson["transactionType"] != null)
                                            {
                                                strTransactionType = dictionaryJson["transactionType"].ToString();
                                            }
                                            if (dictionaryJson.ContainsKey("transactionSuperType") && dictionaryJson["transactionSuperType"] != null)
                                            {
                                                strTransactionSuperType = dictionaryJson["transactionSuperType"].ToString();
                                            }
                                            if (dictionaryJson.ContainsKey("AdditionalData") && dictionaryJson["AdditionalData"] != null)
                                            {
                                                strAdditionalData = dictionaryJson["AdditionalData"].ToString();
                                            }
                                            // strCardBrand is cleared, and accountId and Tip are
                                            // read only when present. Unlike EnableCardReader,
                                            // this case does not write readers, prompt, accountId
                                            // or AdditionalData into posData.
                                            strCardBrand = "";
                                            if (posData.ContainsKey("transactionType"))
                                            {
                                                posData.Remove("transactionType");
                                            }
                                            posData.Add("transactionType", strTransactionType);
                                            if (posData.ContainsKey("transactionSuperType"))
                                            {
                                                posData.Remove("transactionSuperType");
                                            }
                                            posData.Add("transactionSuperType", strTransactionSuperType);
                                            if (posData.ContainsKey("amount"))
                                                posData.Remove("amount");
                                            posData.Add("amount", strAmount);
                                            if (dictionaryJson.ContainsKey("accountId") && dictionaryJson["accountId"] != null)
                                            {
                                                strAccountId = dictionaryJson["accountId"].ToString();
                                            }
                                            if (dictionaryJson.ContainsKey("Tip") && dictionaryJson["Tip"] != null)
                                            {
                                                strTip = dictionaryJson["Tip"].ToString();
                                            }
                                            // The additional-data array is parsed and applied as
                                            // in EnableCardReader, with two differences: the seed
                                            // list has no cardHolderName, and a stin item also
                                            // sets strStin, which the refund, void and force
                                            // requests pass on.
                                            var arrayObject = JArray.Parse(strAdditionalData);
                                            posAdditionalData.Clear();
                                            posAdditionalData.Add("mid", "000003749612");
                                            posAdditionalData.Add("tid", "002");
                                            posAdditionalData.Add("bankId", "1234");
                                            posAdditionalData.Add("stin", "");
                                            posAdditionalData.Add("cashBack", "");
                                            posAdditionalData.Add("merchantdba", "");
                                            posAdditionalData.Add("transId", "");
                                            posAdditionalData.Add("authCode", "");
                                            posAdditionalData.Add("partialApproval", "0");
                                            for (int index = 0; index < arrayObject.Count(); index++)
                                            {
                                                String itemText = arrayObject[index].ToString();
                                                var item = JObject.Parse(itemText);
                                                if (item.Property("mid") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("mid"))
                                                    {
                                                        posAdditionalData.Remove("mid");
                                                    }
                                                    posAdditionalData.Add("mid", item["mid"].ToString());
                                                }
                                                if (item.Property("tid") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("tid"))
                                                    {
                                                        posAdditionalData.Remove("tid");
                                                    }
                                                    posAdditionalData.Add("tid", item["tid"].ToString());
                                                }
                                                if (item.Property("bankId") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("bankId"))
                                                    {
                                                        posAdditionalData.Remove("bankId");
                                                    }
                                                    posAdditionalData.Add("bankId", item["bankId"].ToString());
                                                }
                                                if (item.Property("stin") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("stin"))
                                                    {
                                                        posAdditionalData.Remove("stin");
                                                    }
                                                    posAdditionalData.Add("stin", item["stin"].ToString());
                                                    strStin = item["stin"].ToString();
                                                }
                                                if (item.Property("cashBack") != null)
                                                {
                                                    item["cashBack"] = AmountHelpers.FixAmount(item["cashBack"].ToString());
                                                    if (posAdditionalData.ContainsKey("cashBack"))
                                                        posAdditionalData.Remove("cashBack");
                                                    posAdditionalData.Add("cashBack", item["cashBack"].ToString());
                                                }
                                                if (item.Property("merchantDba") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("merchantDba"))
                                                    {
                                                        posAdditionalData.Remove("merchantDba");
                                                    }
                                                    posAdditionalData.Add("merchantDba", item["merchantDba"].ToString());
                                                    strMerchantDba = item["merchantDba"].ToString();
                                                }
                                                if (item.Property("transId") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("transId"))
                                                    {
                                                        posAdditionalData.Remove("transId");
                                                    }
                                                    posAdditionalData.Add("transId", item["transId"].ToString());
                                                    transIdFromAuthResponse = item["transId"].ToString();
                                                }
                                                if (item.Property("authCode") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("authCode"))
                                                    {
                                                        posAdditionalData.Remove("authCode");
                                                    }
                                                    posAdditionalData.Add("authCode", item["authCode"].ToString());
                                                    strAuthCode = item["authCode"].ToString();
                                                }
                                                if (item.Property("partialApproval") != null)
                                                {
                                                    if (posAdditionalData.ContainsKey("partialApproval"))
                                                    {
                                                        posAdditionalData.Remove("partialApproval");
                                                    }
                                                    posAdditionalData.Add("partialApproval", item["partialApproval"].ToString());
                                                    strPartialApproval = item["partialApproval"].ToString();
                                                }
                                            }

                                            // Processing Transaction is sent before the
                                            // transaction type is examined. Types other than
                                            // Refund, Void and Force get only this reply and no
                                            // remote request.
                                            StringBuilder respbTrans = new StringBuilder();
                                            respbTrans.Append("  ");
                                            respbTrans.Append("{");
                                            respbTrans.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                            respbTrans.Append('\"' + "Message" + '\"' + ':' + '\"' + "Processing Transaction");
                                            respbTrans.Append("\"}");
                                            byte[] transResp = Conversion.EncodeMessageToSend(respbTrans.ToString());
                                            sendMessage(transResp);

                                            // Refund, Void and Force share one shape. The request
                                            // JSON comes from BuildJsonFromAuthRequest, or from
                                            // the type-specific builder when that returns empty.
                                            // If both are empty, the case breaks, leaving the POS
                                            // with only the Processing reply while finally still
                                            // clears state. The JSON must hold a transactionType
                                            // entry, which is passed with strStin and strAmount to
                                            // the request factory.
                                            if (strTransactionType == "Refund")
                                            {
                                                string jsonTransaction = BuildJsonFromAuthRequest();
                                                if (string.IsNullOrEmpty(jsonTransaction))
                                                {
                                                    jsonTransaction = BuildReturnEMVTransactionJson();
                                                }
                                                if (string.IsNullOrEmpty(jsonTransaction)) break;
                                                var jsonDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonTransaction);
                                                var dataRequest = new Dictionary<string, string>(jsonDictionary);
                                                string jsonTransactionRequest = Utils.CreateReturnAuthReqJson(3, dataRequest, strStin, jsonDictionary["transactionType"].ToString(), strAmount);
                                                while (TFlagActive)
                                                {
                                                }

                                                TFlagActive = true;
                                                Log.Info("Refund: Send to remote");
                                                Dictionary<string, string> response = SdkRemote.remote.rest.RemoteClient.SendRequest(jsonTransactionRequest);
                                                Log.Info("Refund: received response from  remote");
                                                TFlagActive = false;
                                                // The reply depends on the response. A null response
                                                // gives a CardRead reply with No Auth Response
                                                // Received. A Status of 1, 0, 2 or 3 gives an
                                                // AuthorizationResponse with the text Approved,
                                                // Declined, Declined or Time Out. A response without
                                                // Status, or with any other value, leaves respsb
                                                // empty, and that empty text is still encoded and
                                                // sent.
                                                if (response == null)
                                                    respsb.Append("  {\"Response\":\"CardRead\",\"Message\":\"No Auth Response Received\"}");
                                                else if (response.ContainsKey("Status"))
                                                {
                                                    // An approved reply adds ApprovalCode, PartialAuth,
                                                    // OriginalAuthAmount, CardType renamed to CardBrand,
                                                    // MaskedPan, TransId, Stin as STIN, and
                                                    // AdditionalData, each only when the response has
                                                    // it. AdditionalData is inserted without quotes, so
                                                    // it must already be valid JSON for the reply to
                                                    // parse.
                                                    if (response["Status"] == "1")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"1\",");
                                                        respsb.Append("\"AuthResponseText\":\"Approved\"");

                                                        if (response.ContainsKey("ApprovalCode"))
                                                            respsb.Append(string.Format(",\"ApprovalCode\":\"{0}\"", response["ApprovalCode"]));
                                                        if (response.ContainsKey("PartialAuth"))
                                                            respsb.Append(string.Format(",\"PartialAuth\":\"{0}\"", response["PartialAuth"]));
                                                        if (response.ContainsKey("OriginalAuthAmount"))
                                                            respsb.Append(string.Format(",\"OriginalAuthAmount\":\"{0}\"", response["OriginalAuthAmount"]));
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            // Only the last four characters of MaskedPan are
                                                            // kept, behind twelve asterisks: 1234567890123456
                                                            // becomes ************3456. A value shorter than
                                                            // four characters makes Substring throw, which leads
                                                            // to the bad-json reply after the finally has run.
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            // TransId from the response is also stored in
                                                            // transIdFromAuthResponse, overwriting any transId
                                                            // that came in AdditionalData.
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));

                                                        if (response.ContainsKey("AdditionalData"))
                                                            respsb.Append(string.Format(",\"AdditionalData\":{0}", response["AdditionalData"]));

                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "0")
                                                    {
                                                        // A status 0 reply carries CardBrand, TransId,
                                                        // MaskedPan and STIN but no approval details and no
                                                        // ErrorText.
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"0\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "2")
                                                    {
                                                        // Status 2 uses the same Declined text as status 0
                                                        // and adds ErrorText when present. Status 3 below
                                                        // does the same with the text Time Out.
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"2\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "3")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"3\",");
                                                        respsb.Append("\"AuthResponseText\":\"Time Out\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                }
                                                // The reply is sent once, after the whole status
                                                // branch, whatever shape it took.
                                                byte[] authRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                                sendMessage(authRespEncodedValue);
                                            }
                                            else if (strTransactionType == "Void")
                                            {
                                                // Void falls back to BuildVoidTransactionJson,
                                                // passing the amount and both transaction types. Its
                                                // factory takes transactionType straight from the
                                                // string dictionary.
                                                string jsonTransaction = BuildJsonFromAuthRequest();
                                                if (string.IsNullOrEmpty(jsonTransaction))
                                                {
                                                    jsonTransaction = BuildVoidTransactionJson(strAmount, strTransactionType, strTransactionSuperType);
                                                }
                                                if (string.IsNullOrEmpty(jsonTransaction)) break;
                                                var jsonDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonTransaction);
                                                var dataRequest = new Dictionary<string, string>(jsonDictionary);
                                                string jsonTransactionRequest = Utils.CreateVoidAuthReqJson(3, dataRequest, strStin, jsonDictionary["transactionType"], strAmount);
                                                // The same wait-and-hold on TFlagActive as in the
                                                // refund path.
                                                while (TFlagActive)
                                                {
                                                }

                                                TFlagActive = true;
                                                Log.Info("Void: Send to remote");
                                                Dictionary<string, string> response = SdkRemote.remote.rest.RemoteClient.SendRequest(jsonTransactionRequest);
                                                TFlagActive = false;
                                                Log.Info("Void: received response from  remote");
                                                // The response is mapped to the reply exactly as in
                                                // the refund branch, including the empty reply when
                                                // Status is missing or unknown.
                                                if (response == null)
                                                    respsb.Append("  {\"Response\":\"CardRead\",\"Message\":\"No Auth Response Received\"}");
                                                else if (response.ContainsKey("Status"))
                                                {
                                                    if (response["Status"] == "1")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"1\",");
                                                        respsb.Append("\"AuthResponseText\":\"Approved\"");

                                                        if (response.ContainsKey("ApprovalCode"))
                                                            respsb.Append(string.Format(",\"ApprovalCode\":\"{0}\"", response["ApprovalCode"]));
                                                        if (response.ContainsKey("PartialAuth"))
                                                            respsb.Append(string.Format(",\"PartialAuth\":\"{0}\"", response["PartialAuth"]));
                                                        if (response.ContainsKey("OriginalAuthAmount"))
                                                            respsb.Append(string.Format(",\"OriginalAuthAmount\":\"{0}\"", response["OriginalAuthAmount"]));
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));

                                                        if (response.ContainsKey("AdditionalData"))
                                                            respsb.Append(string.Format(",\"AdditionalData\":{0}", response["AdditionalData"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "0")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"0\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "2")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"2\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "3")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"3\",");
                                                        respsb.Append("\"AuthResponseText\":\"Time Out\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                }
                                                byte[] authRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                                sendMessage(authRespEncodedValue);
                                            }
                                            else if (strTransactionType == "Force")
                                            {
                                                // Force reloads Level3items from this message's
                                                // items before building the request and clears the
                                                // field after the reply, so the items apply to this
                                                // request only.
                                                if (dictionaryJson.ContainsKey("items") && dictionaryJson["items"] != null)
                                                    Level3items = JsonConvert.DeserializeObject<List<Level3Item>>(dictionaryJson["items"].ToString());
                                                else
                                                    Level3items = null;
                                                string jsonTransaction = BuildJsonFromAuthRequest();
                                                if (string.IsNullOrEmpty(jsonTransaction))
                                                {
                                                    jsonTransaction = BuildForceTransactionJson();
                                                }
                                                if (string.IsNullOrEmpty(jsonTransaction)) break;
                                                var jsonDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonTransaction);
                                                var dataRequest = new Dictionary<string, string>(jsonDictionary);
                                                string jsonTransactionRequest = Utils.CreateForceAuthReqJson(3, dataRequest, strStin, jsonDictionary["transactionType"].ToString(), strAmount);
                                                while (TFlagActive)
                                                {
                                                }

                                                TFlagActive = true;
                                                Log.Info("Force: Send to remote");
                                                Dictionary<string, string> response = SdkRemote.remote.rest.RemoteClient.SendRequest(jsonTransactionRequest);
                                                TFlagActive = false;
                                                Log.Info("Force: received response from  remote");
                                                if (response == null)
                                                    respsb.Append("  {\"Response\":\"CardRead\",\"Message\":\"No Auth Response Received\"}");
                                                else if (response.ContainsKey("Status"))
                                                {
                                                    if (response["Status"] == "1")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"1\",");
                                                        respsb.Append("\"AuthResponseText\":\"Approved\"");

                                                        if (response.ContainsKey("ApprovalCode"))
                                                            respsb.Append(string.Format(",\"ApprovalCode\":\"{0}\"", response["ApprovalCode"]));
                                                        if (response.ContainsKey("PartialAuth"))
                                                            respsb.Append(string.Format(",\"PartialAuth\":\"{0}\"", response["PartialAuth"]));
                                                        if (response.ContainsKey("OriginalAuthAmount"))
                                                            respsb.Append(string.Format(",\"OriginalAuthAmount\":\"{0}\"", response["OriginalAuthAmount"]));
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));

                                                        if (response.ContainsKey("AdditionalData"))
                                                            respsb.Append(string.Format(",\"AdditionalData\":{0}", response["AdditionalData"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "0")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"0\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "2")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"2\",");
                                                        respsb.Append("\"AuthResponseText\":\"Declined\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                    else if (response["Status"] == "3")
                                                    {
                                                        respsb.Append("{");
                                                        respsb.Append("\"Response\":\"AuthorizationResponse\",");
                                                        respsb.Append("\"Status\":\"3\",");
                                                        respsb.Append("\"AuthResponseText\":\"Time Out\"");
                                                        if (response.ContainsKey("CardType"))
                                                            respsb.Append(string.Format(",\"CardBrand\":\"{0}\"", response["CardType"]));
                                                        if (response.ContainsKey("TransId"))
                                                        {
                                                            respsb.Append(string.Format(",\"TransId\":\"{0}\"", response["TransId"]));
                                                            transIdFromAuthResponse = response["TransId"];
                                                        }
                                                        if (response.ContainsKey("MaskedPan"))
                                                        {
                                                            string strMaskedPan = "************" + response["MaskedPan"].Substring((response["MaskedPan"].Length) - 4);
                                                            respsb.Append(string.Format(",\"MaskedPan\":\"{0}\"", strMaskedPan));
                                                        }
                                                        if (response.ContainsKey("Stin"))
                                                            respsb.Append(string.Format(",\"STIN\":\"{0}\"", response["Stin"]));
                                                        if (response.ContainsKey("ErrorText"))
                                                            respsb.Append(string.Format(",\"ErrorText\":\"{0}\"", response["ErrorText"]));
                                                        respsb.Append("}");
                                                    }
                                                }
                                                // The force reply is sent the same way as the refund
                                                // and void replies.
                                                byte[] authRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                                sendMessage(authRespEncodedValue);
                                                Level3items = null;
                                            }
                                        }
                                        finally
                                        {
                                            // Every way out of the request, a break or an exception included, ends the transaction.
                                            TComplete = false;
                                            // ClearTransaction resets this object's transaction
                                            // state, and PosClientProxy.ClearTransaction resets
                                            // the proxy's. Both run after every SendToHost that
                                            // got past the busy check.
                                            ClearTransaction();
                                            PosClientProxy.ClearTransaction();
                                        }
                                        break;

                                    case "TransCompleteFlag":
                                        // TransCompleteFlag ends the transaction without sending
                                        // any reply. It clears the busy flag and the remote
                                        // TCFlag, then both transaction states.
                                        TComplete = false;
                                        SdkRemote.remote.rest.RemoteClient.TCFlag = false;
                                        ClearTransaction();
                                        PosClientProxy.ClearTransaction();

                                        break;

                                    case "TransCancel":
                                    // TransCancel clears the busy flag and both transaction states
                                    // first. It then spins until PosClientProxy.cardDataFlag
                                    // drops, so the TCFlag check below runs only after any card
                                    // data handling flagged there has finished. Unlike
                                    // TransCompleteFlag, it does not clear TCFlag.
                                    Log.Info("Entering TransCancel...");
                                        authResponseTC = "";

                                    TComplete = false;
                                    ClearTransaction();
                                    PosClientProxy.ClearTransaction();

                                    while (PosClientProxy.cardDataFlag)
                                    {
                                    }

                                    // When TCFlag is still set, the POS gets ResponseCode 2001
                                    // with Operation not allowed - Transaction in Progress, and no
                                    // display command is raised. When it is clear, the POS gets
                                    // 2002 with Operation Cancelled - Terminal Reset, followed by
                                    // a display command.
                                    if (SdkRemote.remote.rest.RemoteClient.TCFlag)
                                    {
                                        respsb.Append("  ");
                                        respsb.Append("{");
                                        respsb.Append('\"' + "Response" + '\"' + ':' + '\"' + "CardRead" + '\"').Append(',');
                                        respsb.Append('\"' + "ResponseCode" + '\"' + ':' + '\"' + "2001" + '\"').Append(',');
                                        respsb.Append('\"' + "Message" + '\"' + ':' + '\"' + "Operation not allowed - Transaction in Progress");
                                        respsb.Append("\"}");
                                        byte[] cardRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                        sendMessage(cardRespEncodedValue);
                                        Log.Info("TCFlag="+ SdkRemote.remote.rest.RemoteClient.TCFlag.ToString() + " - Operation Not Allowed - Transaction in Progress");
                                    }
                                    else
                                    {
                                        respsb.Append("  ");
                                        respsb.Append("{");
                                        respsb.Append('\"' + "Response" + '\"' + ':' + '\"' + "CardRead" + '\"').Append(',');
                                        respsb.Append('\"' + "ResponseCode" + '\"' + ':' + '\"' + "2002" + '\"').Append(',');
                                        respsb.Append('\"' + "Message" + '\"' + ':' + '\"' + "Operation Cancelled - Terminal Reset");
                                        respsb.Append("\"}");
                                        byte[] cardRespEncodedValue = Conversion.EncodeMessageToSend(respsb.ToString());
                                        sendMessage(cardRespEncodedValue);
                                        Log.Info("TCFlag=" + SdkRemote.remote.rest.RemoteClient.TCFlag.ToString() + " - Operation Cancelled -Terminal Reset");
                                        
                                        //Handle the message display
                                        if(strPosEntryCode == "3")
                                        {
                                            // When strPosEntryCode is 3, the device is told to
                                            // show Please Remove Card. Any other code, including
                                            // an empty one, shows the idle screen.
                                            strCommand = BuildDisplayMessageJson("Please Remove Card");
                                            OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        }
                                        else
                                        {
                                            strCommand = BuildDisplayIdleJson();
                                            OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        }
                                    }

                                    // The entry code is cleared on both paths, so the next cancel
                                    // starts from empty.
                                    strPosEntryCode = "";
                                    Log.Info("Exiting TransCancel...");
                                    break;


                                    case "GetStatus":
                                        // GetStatus clears the busy flag and TCFlag and raises
                                        // TerminalStatus again. Together with the event raised for
                                        // every valid message, a GetStatus produces two
                                        // TerminalStatus events.
                                        TComplete = false;
                                        SdkRemote.remote.rest.RemoteClient.TCFlag = false;
                                        strCommand = "TerminalStatus";
                                        OnWsEvent(new WsEventArgs(0, strCommand, Conversion.StringToByteArray(strCommand)));
                                        break;
                                    default:
                                        // Unknown request names, including the placeholder used
                                        // for a missing Request field, get a Not a Valid Message
                                        // from Pos reply and change no transaction state.
                                        StringBuilder respsb1 = new StringBuilder();
                                        respsb1.Append("  ");
                                        respsb1.Append("{");
                                        respsb1.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                        respsb1.Append('\"' + "Message" + '\"' + ':' + '\"' + "Not a Valid Message from Pos");
                                        respsb1.Append("\"}");
                                        byte[] transResp1 = Conversion.EncodeMessageToSend(respsb1.ToString());
                                        sendMessage(transResp1);
                                        break;
                                }//End of switch (strRequestType)
                            }
                            catch (Exception ex)
                            {
                                // The bad-json reply is sent for any exception in the switch,
                                // including one thrown after a reply was already sent, so the POS
                                // can receive both messages for one request.
                                Log.Error("Exception in parting Request from Pos: " + ex.Message);
                                StringBuilder respsb1 = new StringBuilder();
                                respsb1.Append("  ");
                                respsb1.Append("{");
                                respsb1.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                respsb1.Append('\"' + "Message" + '\"' + ':' + '\"' + "Not a Valid Message from Pos or bad json");
                                respsb1.Append("\"}");
                                byte[] transResp1 = Conversion.EncodeMessageToSend(respsb1.ToString());
                                sendMessage(transResp1);
                            }

                        }// end of if (ValidateJSON(encoded))
                        else
                        {
                            // Text that is not valid JSON is judged by strPong. When strPong is
                            // false, as set for a close request, the server sends a Closing
                            // WebSocket connection reply, closes the stream and the socket, and
                            // clears encoded so the next pass accepts a new client. When strPong
                            // is true, encoded becomes pong and the same client is read again.
                            if (!strPong)
                            {
                                Log.Info(string.Format("InValid characters from Pos -sslStream Closed: {0} : {1}", Encoding.UTF8.GetString(newbuffer), string.Join(" ", newbuffer)));
                                StringBuilder respsb1 = new StringBuilder();
                                respsb1.Append("  ");
                                respsb1.Append("{");
                                respsb1.Append('\"' + "Response" + '\"' + ':' + '\"' + "TransactionSent" + '\"').Append(',');
                                respsb1.Append('\"' + "Message" + '\"' + ':' + '\"' + "Closing WebSocket connection");
                                respsb1.Append("\"}");
                                byte[] transResp1 = Conversion.EncodeMessageToSend(respsb1.ToString());
                                sendMessage(transResp1);
                                sslStream.Close();
                                sslStream.Dispose();
                                client.Close();
                                encoded = "";
                            }
                            else
                                encoded = "pong";
                        }//End of else in if (ValidateJSON(encoded))
                    }// end of else in if (new Regex("^GET").IsMatch(strReqData))
                    // Every pass that reaches the end, whether it handled a handshake or a
                    // dispatched message, returns to the top. There a non-empty encoded skips
                    // accepting, and the loop waits for the next frame from the same client.
                    Log.Info("Exit");
                }//End of while(true)
            }
        }
    }
