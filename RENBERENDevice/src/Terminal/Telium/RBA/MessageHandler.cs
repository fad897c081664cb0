/*
 * Turns framed responses from a payment terminal into events and sends commands to it. The
 * constructor picks a serial, TCP or simulated stream and passes this handler to it.
 * HandleDeviceStreamEvent reads a two-character hex response id from each frame and raises the
 * matching event for card, PIN, button, EMV, signature, file-transfer, online/offline or error
 * data, mostly on new long-running tasks. DirectIO sends one command at a time under the key lock
 * and blocks until HandleMessageSentEvent pulses that lock or the timeout passes. Signature
 * retrieval is a chain of requests driven by responses, sharing sigdata and _sigpcktctr across
 * calls.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENBEREN.Device.Comm;
using RENBEREN.Device.Events;
using RENBEREN.Device.Util;

namespace RENBEREN.Device.Terminal.Telium.RBA
{
    public class MessageHandler : IMessageHandler, IDisposable
    {
        private TeliumManager m_TeliumManager;
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageHandler));
        
        #region IMessageHandler variables
        public event SystemErrorEventHandler SystemError;
        /// <summary>
        /// Holds the dictionary parsed from the last 07 response containing "07.INGNAR"; it is null
        /// until such a response arrives.
        /// </summary>
        public virtual Dictionary<string, string> DeviceInfo
        {
            get { return deviceInfo; }
        }

        /// <summary>
        /// Raised on a background task when the stream reports neither NoData nor Success.
        /// </summary>
        protected void OnSystemError(SystemErrorEventArgs e)
        {
            Log.Info("Enter");

            if (SystemError != null)
            {
                SystemError(this, e);
            }

            Log.Info("Exit");
        }

        /// <summary>
        /// Both are invoked with null event arguments, on the thread that delivers the 00 or 01
        /// response.
        /// </summary>
        public EventHandler OnOnline { get; set; }
        public EventHandler OnOffline { get; set; }

        public event CardSwipeEventHandler CardSwiped;

        protected void OnCardSwipe(CardSwipeEventArgs e)
        {
            Log.Info("Enter");

            if (CardSwiped != null)
            {
                CardSwiped(this, e);
            }

            Log.Info("Exit");
        }

        public event EMVDataEventHandler EMVData;

        protected void OnEMVData(EMVDataEventArgs e)
        {
            Log.Info("Enter");
            if(EMVData != null)
            {
                EMVData(this, e);
            }

            Log.Info("Exit");
        }

        public event DownloadEventHandler Download;

        protected void OnDownload(DownloadEventArgs e)
        {
            if (Download != null)
            {
                Download(this, e);
            }
        }

        public event SignatureCaptureEventHandler SignatureCaptured;

        protected void OnSignatureCaptured(SignatureCaptureEventArgs e)
        {
            if (SignatureCaptured != null)
            {
                SignatureCaptured(this, e);
            }
        }

        public event PINPadEventHandler PINCaptured;

        protected void OnPINCaptured(PINPadEventArgs e)
        {   
            Log.Info(PINCaptured == null ? "PINCaptured is NULL" : "Enter PINCaptured");
            if (PINCaptured != null)
            {
                PINCaptured(this, e);
            }
        }

        public event DisplayEventHandler ButtonPressCaptured;

        protected void OnButtonPressCaptured(DisplayEventArgs e)
        {
            if (ButtonPressCaptured != null)
            {
                ButtonPressCaptured(this, e);
            }
        }

        public bool Available { get; set; }
        #endregion IMessageHandler variables

        /// <summary>
        /// Number of signature blocks the device reported, set from the count response and compared
        /// against each block number that arrives.
        /// </summary>
        private int _sigpcktctr = 0;
        private IDeviceStream _deviceStream = null;
        private Dictionary<string, string> deviceInfo;
        /// <summary>
        /// Created anew each time a 20 response with code 0 starts a signature, and keyed by block
        /// number so blocks can be put back in order.
        /// </summary>
        private Dictionary<int, byte[]> sigdata = null;
        /// <summary>
        /// Shared by DirectIO and HandleMessageSentEvent so a pulse reaches the single waiting
        /// sender.
        /// </summary>
        private readonly object key = new Object();
        // How long DirectIO waits for the device to answer a send, in milliseconds.
        private const int SendTimeout = 10000;

        /// <summary>
        /// connectionType 1 selects serial, 2 TCP and 3 the simulator; for any other value no
        /// stream is created.
        /// </summary>
        public MessageHandler(TeliumManager mgr, int connectionType)
        {
            // Configures log4net from the application configuration each time an instance is
            // built.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            m_TeliumManager = mgr;

            if (_deviceStream == null && connectionType == 1)
            {
                _deviceStream = new Rs232Stream(this);
            }
            else if (_deviceStream == null && connectionType == 2)
            {
                _deviceStream = new TcpStream(this);
            }
            else if (_deviceStream == null && connectionType == 3)
            {
                _deviceStream = new SimStream(this);
            }

            Log.Info("Exit");
        }

        /// <summary>
        /// Thread entry for PIN events; an argument that is not PINPadEventArgs reaches subscribers
        /// as null.
        /// </summary>
        private void firePINPadEvent(object obj)
        {
            Log.Info("Enter");
            OnPINCaptured(obj as PINPadEventArgs);
            Log.Info("Exit");
        }

        /// <summary>
        /// Strips the frame prefix, takes the response id from the first two characters and
        /// switches on it; rspdata is the ASCII text from the id onward without the last two bytes.
        /// </summary>
        public void HandleDeviceStreamEvent(object sender, DeviceStreamEventArgs e)
        {
            Log.Info("Enter");
            if (e.Status == DeviceStreamEventArgs.StatusCode.NoData)
            {
                Log.Debug("No data");
            }
            else if (e.Status == DeviceStreamEventArgs.StatusCode.Success)
            {
                // Skips a leading STX (ndx 1), a single ACK plus the byte after it (ndx 2), or two
                // ACKs plus the byte after them (ndx 3); any other first byte leaves ndx at 0.
                int ndx = e.Data[0] == RBAProtocolConst.STX ? 1 : e.Data[0] == RBAProtocolConst.ACK ? (e.Data[1] == RBAProtocolConst.ACK ? 3 : 2) : 0; // Get rid of the STX; Processed messages start with <STX> TELIUM Packet Format
                int nLeng = BitConverter.ToInt16(e.Data, ndx);
                Int32 nRspCmd = 0;
                try
                {
                    // Reads the two id characters as hex, so "23" becomes 0x23 and "2A" becomes
                    // 0x2A; if they are not hex the id stays 0 and the frame takes the offline
                    // branch.
                    nRspCmd = Int16.Parse(Encoding.ASCII.GetString(e.Data, ndx, 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch (FormatException f) { Log.Info("FormatException", f); }

                Log.Info("Response id: " + nRspCmd.ToString("X"));
                string rspdata = Encoding.ASCII.GetString(e.Data, ndx, e.Length - (ndx + 2));
                
                switch (nRspCmd)
                {
                    case 0x00: // Offline state:
                        // Searches for 2000, then 4000, then 9000, and logs the first reason that
                        // matches.
                        Log.Info(rspdata.LastIndexOf("2000") != -1 ? "Task cannot be accomplished in an Offline state" :
                            (rspdata.LastIndexOf("4000") != -1 ? "Parameter file missing!" :
                            (rspdata.LastIndexOf("9000") != -1 ? "Key is bad or missing!" : "Offline response")));
                        OnOffline?.Invoke(this, null);
                        break;
                    case 0x01:
                        Log.Info("Online");
                        OnOnline?.Invoke(this, null);
                        break;
                    case 0x20:
                        Log.Info("Signature data available.");
                        // Reads the single digit after "20."; for "20.0" the code is 0 and
                        // retrieval begins.
                        int rspcode = int.Parse(rspdata.Substring(rspdata.IndexOf("20.") + 3, 1));

                        if (rspcode == 0)
                        {
                            // Resets the block count and the block store before any block of the
                            // new signature arrives.
                            _sigpcktctr = 0;
                            sigdata = new Dictionary<int, byte[]>();
                            Thread.Sleep(200);
                            // The request runs on its own thread because DirectIO blocks for up to
                            // SendTimeout, which would hold up this handler if it ran here.
                            Thread DIOt = new Thread(sendDIO);
                            DIOt.Name = "Siggetter";
                            DIOt.Start(RBAProtocolConst.MSG_GET_SIG_DATA);
                            Log.Info("Message sent to retrieve sig data");
                        }
                        else
                        {
                            // A nonzero code is reported at once with no signature data.
                            Task.Factory.StartNew(() => OnSignatureCaptured(new SignatureCaptureEventArgs(nRspCmd, rspcode, 0, null)),
                                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        }
                        break;
                    case 0x29: // 29-Variable response (KSN, signature blocks)
                        // Key serial number responses are only logged.
                        if (rspdata.IndexOf("KSN")!=-1)
                        {
                            Log.Info(rspdata);
                        }
                        else
                        {
                            // Reads the one digit after "29."; only status 2 drives block
                            // retrieval.
                            int status = int.Parse(rspdata.Substring(rspdata.IndexOf("29.") + 3, 1));
                            switch (status)
                            {
                                case 2:
                                    // This is the block-count response; the count is the text
                                    // after its 11-character prefix, and block 0 is requested
                                    // next.
                                    if (rspdata.LastIndexOf("29.20000712") != -1)
                                    { //Get Sig Block 0
                                        // Assumes the prefix starts rspdata, so index 11 is the
                                        // first character after it.
                                        _sigpcktctr = int.Parse(rspdata.Substring(11));
                                        Thread.Sleep(200);
                                        Thread sgethdrt = new Thread(sendDIO);
                                        sgethdrt.Name = "Siggetter";
                                        sgethdrt.Start(RBAProtocolConst.MSG_GET_SIG_BLOCK_0);
                                        Log.Debug("Retrieve sig block 0." + _sigpcktctr);
                                    }
                                    else if ((_sigpcktctr - 1) > int.Parse(rspdata.Substring(10, 1)))
                                    {
                                        // Block payload starts after the 11-character header and
                                        // drops the final two bytes, so its length is e.Length
                                        // minus ndx minus 13.
                                        byte[] sigbytes = new byte[(e.Length - (ndx + 13))];
                                        Buffer.BlockCopy(e.Data, ndx + 11, sigbytes, 0, sigbytes.Length);
                                        // The block number is the single character at index 10, so
                                        // only blocks 0 to 9 can be told apart; a repeated number
                                        // makes Add throw.
                                        sigdata.Add(int.Parse(rspdata.Substring(10, 1)), sigbytes);
                                        // Asks for the following block, so receiving block 0 sends
                                        // "29.00000701".
                                        string nextdata = "29.0000070" + (int.Parse(rspdata.Substring(10, 1)) + 1);
                                        byte[] nextRequest = MessageBuilder.BuildMessage(nextdata);
                                        Thread.Sleep(200);
                                        Thread sigthrd = new Thread(sendDIO);
                                        sigthrd.Name = "Siggetter";
                                        sigthrd.Start(nextRequest);
                                        Log.Debug(nextdata);
                                    }
                                    else if ((_sigpcktctr - 1) == int.Parse(rspdata.Substring(10, 1)))
                                    {
                                        byte[] sigbytes = new byte[(e.Length - (ndx + 13))];
                                        Buffer.BlockCopy(e.Data, ndx + 11, sigbytes, 0, sigbytes.Length);
                                        int pktnumber = int.Parse(rspdata.Substring(10, 1));
                                        Log.Debug("Packet number: " + pktnumber);
                                        sigdata.Add(int.Parse(rspdata.Substring(10, 1)), sigbytes);
                                        
                                        // Orders blocks by key from 0 to Count minus 1; a key
                                        // missing from that range leaves a null slot.
                                        byte[][] sigBytes = new byte[sigdata.Count][];
                                        for (int i = 0; i < sigdata.Count; i++)
                                        {
                                            if (sigdata.ContainsKey(i))
                                            {
                                                sigBytes[i] = sigdata[i];
                                            }
                                        }
                                        Task.Factory.StartNew(() => OnSignatureCaptured(new SignatureCaptureEventArgs(nRspCmd, 2, 1, Conversion.Combine(sigBytes))),
                                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                                       
                                    }
                                    break;
                                default:
                                    // Any status other than 2 is reported synchronously on this
                                    // thread with no data.
                                    OnSignatureCaptured(new SignatureCaptureEventArgs(nRspCmd, status, 1, null));
                                    break;
                            }
                        }
                        Log.Info("break: case x3932");
                        break;
                    case 0x23: // 23-Card read response
                        // Raw byte right after the id and its separator, logged only.
                        int cardDataStatus = e.Data[ndx + 3];
                        Log.Info("Card data status: " + cardDataStatus);

                        // The task gets its own copy of the first e.Length bytes, so it does not
                        // read e.Data after this handler returns.
                        byte[] bytes = new byte[e.Length];
                        Buffer.BlockCopy(e.Data, 0, bytes, 0, bytes.Length);
                        int cardStatus = int.Parse(rspdata.Substring(rspdata.IndexOf("23.") + 3, 1));
                        // The byte after the status digit is passed along with the whole frame,
                        // prefix included.
                        Task.Factory.StartNew(() => OnCardSwipe(new CardSwipeEventArgs(nRspCmd, cardStatus, bytes[ndx + 4], bytes)),
                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        break;
                    case 0x31: // 31-PIN entry response
                        Log.Info("PIN capture status: " + e.Data[ndx+3]);
                        Thread mt = new Thread(firePINPadEvent);
                        // The name includes milliseconds elapsed since 1970 on the local clock, so
                        // threads started at different times get different names.
                        mt.Name = "PINCaptured Event " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                        int respcode = int.Parse(rspdata.Substring(rspdata.IndexOf("31.") + 3, 1));
                        // On status 0 the PIN data is all text after the status digit; otherwise
                        // it is an empty string.
                        mt.Start(new PINPadEventArgs(nRspCmd, respcode, respcode == 0 ? rspdata.Substring(rspdata.IndexOf("31.") + 4) : ""));
                        break;
                    case 0x24: // 24-Display Buttons Status Response
                        Log.Info("Display button data status: " + e.Data[ndx + 3]);
                        int buttonStatus = int.Parse(rspdata.Substring(rspdata.IndexOf("24.") + 3, 1));
                        // The button id is the byte after the status digit, and only when the
                        // status is 0.
                        int btnid = buttonStatus != 0 ? 0 : e.Data[ndx + 4];
                        Task.Factory.StartNew(() => OnButtonPressCaptured(new DisplayEventArgs(nRspCmd, buttonStatus, btnid, "")),
                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        break;
                    case 0x33: // 33-EMV Status Response
                        Log.Debug("33.");
                        // Subcommand is the two digits after "33.", and the code is the two digits
                        // after the character that follows them.
                        int nSubCmd = int.Parse(rspdata.Substring(rspdata.IndexOf("33.") + 3, 2));
                        int nRspCode = int.Parse(rspdata.Substring(rspdata.IndexOf("33.") + 6, 2));
                        byte[] emvBytes = new byte[e.Length];
                        Buffer.BlockCopy(e.Data, 0, emvBytes, 0, e.Length);
                        Task.Factory.StartNew(() => OnEMVData(new EMVDataEventArgs(nRspCmd, nSubCmd, nRspCode, emvBytes)),
                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        break;
                    case 0x09: // 9-EMV Finalize
                        int nRespCode = 99;
                        // Raised as a card event with code 99 and the full frame; other finalize
                        // texts fall through to the next check.
                        if (rspdata.IndexOf("09.990200P") != -1)
                        {
                            byte[] finalizeBytes = new byte[e.Length];
                            Buffer.BlockCopy(e.Data, 0, finalizeBytes, 0, finalizeBytes.Length);
                            Task.Factory.StartNew(() => OnCardSwipe(new CardSwipeEventArgs(nRspCmd, nRespCode, finalizeBytes[ndx + 4], finalizeBytes)),
                                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        }
                        else if (rspdata.IndexOf("09.020201") != -1)
                        {
                            // Only the type of result is reported, with subcommand 2 and no data;
                            // finalize texts matching neither pattern raise nothing.
                            nRespCode = rspdata.IndexOf("09.020201I") != -1 ? 991 : //Issuer Referral
                                (rspdata.IndexOf("09.020201R") != -1 ? 990 : 999); //Amt loss;
                            Task.Factory.StartNew(() => OnEMVData(new EMVDataEventArgs(nRspCmd, 2, nRespCode, null)),
                                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        }
                        
                        break;
                    case 0x07: // Get params from device, this is what we use for the device info.
                        // Other 07 responses are ignored and leave DeviceInfo unchanged.
                        if (rspdata.IndexOf("07.INGNAR") != -1) // 07-Report Parameter/Id String
                        {
                            byte[] infoBytes = new byte[e.Length];
                            Buffer.BlockCopy(e.Data, 0, infoBytes, 0, infoBytes.Length);
                            deviceInfo = MessageParser.ParseDeviceInfo(infoBytes);
                        }
                        break;
                    case 0x61: // FR
                        Log.Debug("MSGID_FILE_READ: " + Conversion.ByteArrayToHexString(e.Data, 0, e.Length, true));
                        byte[] fileReadBytes = new byte[e.Length];
                        Buffer.BlockCopy(e.Data, 0, fileReadBytes, 0, e.Length);
                        // File-read responses are raised synchronously on this thread with a copy
                        // of the frame and the text.
                        OnDownload(new DownloadEventArgs(nRspCmd, fileReadBytes, rspdata));
                        break;
                    case 0x60: // FW
                        Log.Debug("MSGID_FILE_WRITE: " + Conversion.ByteArrayToHexString(e.Data, 0, e.Length, true));
                        byte[] fileWriteBytes = new byte[e.Length];
                        Buffer.BlockCopy(e.Data, 0, fileWriteBytes, 0, e.Length);
                        OnDownload(new DownloadEventArgs(nRspCmd, fileWriteBytes, rspdata));
                        break;
                    case 0x62: // FW END
                        Log.Debug("MSGID_FILE_WRITE: " + Conversion.ByteArrayToHexString(e.Data, 0, e.Length, true));
                        byte[] fileWriteEndBytes = new byte[e.Length];
                        Buffer.BlockCopy(e.Data, 0, fileWriteEndBytes, 0, e.Length);
                        OnDownload(new DownloadEventArgs(nRspCmd, fileWriteEndBytes, rspdata));
                        break;
                    case 0x03:
                        Log.Debug("MSGID_PAYMT_TYPE: " + Conversion.ByteArrayToHexString(e.Data, 0, e.Length, true));
                        break;
                    case 0x10:
                        Log.Warn("Hard reset");
                        break;
                    default:
                        Log.Debug("default: response id " + nRspCmd.ToString("X") + ", length " + e.Length);
                        break;
                }
            }
            else
            {
                // Any other stream status is reported as error 99 on a background task.
                Task.Factory.StartNew(() => OnSystemError(new SystemErrorEventArgs(99, "Error Communicating with device")),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
             }
             Log.Info("Exit");
        }

        /// <summary>
        /// Thread entry used by the signature chain; an argument that is not a byte array reaches
        /// DirectIO as null.
        /// </summary>
        private void sendDIO(object obj)
        {
            Log.Info("Enter");
            DirectIO(obj as byte[]);
            Log.Info("Exit");
        }

        /// <summary>
        /// Requests the parameter report whose 07 response fills DeviceInfo, blocking until the
        /// send is acknowledged or times out.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Enter.Exit");
            DirectIO(RBAProtocolConst.MSG_07);
        }

        /// <summary>
        /// Only logs; no setting is sent to the device.
        /// </summary>
        public void Initialize(int device)
        {
            Log.Info("Enter.Exit");
            //Use this to change Initialize settings.
        }
        
                
        /// <summary>
        /// Disconnects the stream but does not dispose it.
        /// </summary>
        public void Close()
        {
            Log.Info("Enter");
            _deviceStream.Disconnect();
            Log.Info("Exit");
        }

        public void SendOnline()
        {
            Log.Info("Enter");
            DirectIO(RBAProtocolConst.ONLINE);
            Log.Info("Exit");
        }

        public void SendOffline()
        {
            Log.Info("Enter");
            DirectIO(RBAProtocolConst.OFFLINE);
            Log.Info("Exit");
        }

        /// <summary>
        /// A null argument sends the default reader-enable message in its place.
        /// </summary>
        public void EnableReaders(byte[] data)
        {
            Log.Info("Enter");
            if(data == null)
                DirectIO(RBAProtocolConst.MSG_23_DEF);
            else
                DirectIO(data);
            Log.Info("Exit");
        }

        public void EnableSignatureCapture(byte[] data)
        {
            Log.Info("Enter");
            DirectIO(data);
            Log.Info("Exit");
        }

        public void EnablePINEntry(byte[] data)
        {
            Log.Info("Enter");
            DirectIO(data);
            Log.Info("Exit");
        }

        public void EnableDisplay(byte[] data)
        {
            Log.Info("Enter");
            DirectIO(data);
            Log.Info("Exit");
        }

        /// <summary>
        /// Sends are one at a time. The lock is held from starting the send until Monitor.Wait
        /// releases it, so HandleMessageSentEvent cannot pulse before this caller is waiting. The
        /// call returns after a pulse, or after SendTimeout when the send failed or the device
        /// never answers.
        /// </summary>
        public void DirectIO(byte[] data)
        {
            Log.Info("Enter");
            
            lock (key)
            {
                Log.Debug("Free to send bytes");
                // The send runs on a separate task so this thread can reach Monitor.Wait while it
                // still holds key; data must not be null because its length is read there.
                Task.Factory.StartNew(() => _deviceStream.SendBytes(data, data.Length, 0),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                Log.Debug("Bytes sent");
                Monitor.Wait(key, SendTimeout);
                Log.Debug("Notified of response ACK");
            }
            Log.Info("Exit");
        }


        /// <summary>
        /// Wakes the sender blocked in DirectIO; taking key first is required for Pulse, and a
        /// pulse with nobody waiting is lost.
        /// </summary>
        public void HandleMessageSentEvent(object sender, MessageSentEventArgs e)
        {
            Log.Info("Enter");
            lock (key)
            {
                Monitor.Pulse(key);
            }
            Log.Info("Exit");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted; the stream is disposed on this path, and only
        /// Dispose() calls it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            _deviceStream.Dispose();
        }
    }
}
