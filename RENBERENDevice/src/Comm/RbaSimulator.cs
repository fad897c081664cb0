using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.IO;
using RENBEREN.Device.Events;
using System.Threading;
using System.IO.Ports;
using RENBEREN.Device.Util;
using RENBEREN.Device.Terminal.Telium.RBA;

namespace RENBEREN.Device.Comm
{
    public class RbaSimulator
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RbaSimulator));
        public event SimulatorDataReceivedEventHandler DataReceived;

        private System.Net.Sockets.NetworkStream m_NetworkStream = null;

        /// <summary>
        /// Takes a hex string, converts it to bytes and raises DataReceived. BytesToRead is set
        /// first so that a handler reading it sees this message's length; messages are raised one
        /// at a time, as a serial port does, so another message's thread cannot change it in
        /// between. A null string raises nothing.
        /// </summary>
        protected void OnReceivedData(string hexstr)
        {
            if (hexstr != null)
            {
                byte[] data = RENBEREN.Device.Util.Conversion.HexStringToByteArray(hexstr);
                lock (m_receiveLock)
                {
                    this.bytesToRead = data.Length;
                    // This throws if no handler is attached, so connect must subscribe before any
                    // data arrives.
                    DataReceived(this, new SimulatorDataReceivedEventArgs(data.Length, data));
                }
            }
        }

        /// <summary>
        /// Mimics SerialPort.BytesToRead. It holds the length of the last message raised, and the
        /// Discard methods reset it to zero.
        /// </summary>
        private int bytesToRead;
        public int BytesToRead
        {
            get { return bytesToRead; }
        }

        private bool m_connected = false;
        private byte[] m_bytebuff = null;
        private int m_nDatalen = 0;
        private bool m_clientConnected = false;
        private readonly object m_receiveLock = new object();

        /// <summary>
        /// Canned reply to a 07 device information request. It is framed as STX, a field list
        /// separated by 0x1C, ETX and a trailing check byte. Write sends the same bytes as a hex
        /// string.
        /// </summary>
        public static byte[] RESP_07 = new byte[] {
            RBAProtocolConst.STX,
            0x30, 0x37, 0x2E, 0x49, 0x4E, 0x47, 0x4E, 0x41, 0x52, 0x1C,                 //07.INGNAR<us> 
            0x69, 0x53, 0x43, 0x32, 0x35, 0x30, 0x1C,                                   //iSC250<us>
            0x30, 0x49, 0x53, 0x43, 0x32, 0x35, 0x30, 0x2D, 0x33, 0x31, 0x50, 0x32, 0x35, 0x39, 0x32,
            0x41, 0x1C, 0x36, 0x35, 0x35, 0x33, 0x36, 0x1C, 0x31, 0x33, 0x31, 0x30, 0x37, 0x32, 0x1C,
            0x30, 0x30, 0x30, 0x30, 0x1C, 0x30, 0x34, 0x30, 0x31, 0x1C, 0x33, 0x38, 0x30, 0x36, 0x1C,
            0x31, 0x34, 0x30, 0x34, 0x1C, 0x30, 0x30, 0x30, 0x30, 0x1C, 0x30, 0x30, 0x30, 0x30, 0x1C,
            0x4E, 0x2F, 0x41, 0x1C, 0x4E, 0x2F, 0x41, 0x1C, 0x38, 0x30, 0x34, 0x32, 0x33, 0x32, 0x36,
            0x30, 0x1C, 0x30, 0x34, 0x36, 0x37, 0x1C, 0x30, 0x34, 0x38, 0x38, 0x1C, 0x30, 0x31, 0x30,
            0x31, 0x1C, 0x30, 0x33, 0x30, 0x38, 0x1C, 0x30, 0x32, 0x31, 0x31, 0x1C, 0x30, 0x33, 0x37,
            0x33, 0x1C, 0x30, 0x30, 0x32, 0x36, 0x1C, 0x30, 0x32, 0x30, 0x34, 0x1C, 0x4E, 0x4F, 0x4E,
            0x45, 0x1C, 0x59, 0x45, 0x53,
            RBAProtocolConst.ETX,
            0x74                                                        //checksum
        };
        /// <summary>
        /// Canned ACK plus framed reply to a 60 configuration write. It matches the hex string that
        /// Write sends for CMD_CFG_WRITE.
        /// </summary>
        public static byte[] RESP_CONFIG_WRITE = new byte[] {
            RBAProtocolConst.ACK,                                       //0x06
            RBAProtocolConst.STX,                                       //0x02
            0x36, 0x30, 0x2E, 0x32, 0x03, 0x19
        };

        /// <summary>
        /// Write matches these command prefixes by substring anywhere in the outgoing text. The
        /// first match in Write's order wins.
        /// </summary>
        private string CMD_OFFLINE = "00.0000";
        private string CMD_ONLINE = "01.00000000";
        private string CMD_CFG_WRITE = "60.";
        private string CMD_KSN = "29.00000810";

        public static byte[] RESP_ONLINE = new byte[] {      //  ACK..STX..0..1..sn..ETX..,
            RBAProtocolConst.ACK,       //06
            RBAProtocolConst.STX,       //02
            0x30, 0x31,                 //01
            0x2E,                       //.
            0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,  // 00000000
            RBAProtocolConst.ETX,       //03
            0x2C                        //,
        };

        /// <summary>
        /// Canned ACK plus framed 29 reply carrying two KSN_n= lines separated by LF.
        /// </summary>
        public static byte[] RESP_KSN = new byte[] {
            RBAProtocolConst.ACK,
            RBAProtocolConst.STX,
            0x32, 0x39, 0x2E, 0x32, 0x30, 0x30, 0x30, 0x30, 0x38, 0x31, 0x30, 0x4B, 0x53, 0x4E, 0x5F,
            0x30, 0x3D, 0x46, 0x46, 0x46, 0x46, 0x35, 0x33, 0x30, 0x31, 0x32, 0x37, 0x30, 0x30, 0x30,
            0x30, 0x32, 0x30, 0x30, 0x30, 0x36, 0x31, 0x0A, 0x4B, 0x53, 0x4E, 0x5F, 0x34, 0x3D, 0x46,
            0x46, 0x46, 0x46, 0x37, 0x33, 0x38, 0x31, 0x33, 0x39, 0x30, 0x30, 0x30, 0x30, 0x32, 0x30,
            0x30, 0x30, 0x36, 0x33, 0x0A, 0x03, 0x2E
        };


        /// <summary>
        /// The listener runs on its own named thread because AcceptTcpClient and the read loop
        /// block forever.
        /// </summary>
        public RbaSimulator()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("Exit");

            Thread thread = new Thread(new ThreadStart(this.StartServer));
            thread.Name = this.GetType().Name;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Serves a single client for the life of the object. It returns only when an exception
        /// ends the loop, and after that no new client is accepted.
        /// </summary>
        public void StartServer()
        {
            Log.Info("Enter");

            string hostname = Dns.GetHostName();
            IPHostEntry iphost = Dns.Resolve(hostname);
            // The listener binds to the configured WsIp and SimPort. The resolved host entry is
            // not used afterwards.
            IPAddress ipa = IPAddress.Parse(RENBEREN.Properties.Settings.Default.WsIp);

            TcpListener serverSocket = new TcpListener(ipa, RENBEREN.Properties.Settings.Default.SimPort);

            try
            {
                serverSocket.Start();
            }
            catch (SocketException ex)
            {
                Log.Error("Cannot start web socket server", ex);
                // If Start fails, AcceptTcpClient below throws, and the catch at the end of the
                // method handles it.
                m_connected = true;
            }

            try
            {
                Log.Info("Server is listening:" + ipa + ":" + RENBEREN.Properties.Settings.Default.SimPort);
                TcpClient clientSocket = serverSocket.AcceptTcpClient();
                Log.Info("A client connected.");

                m_NetworkStream = clientSocket.GetStream();
                Log.Info("Got network stream");

                // Handle all client requests here
                // The bytes of a read that follow a decoded frame; they are taken as the next read.
                byte[] rest = null;
                while (true)
                {
                    Log.Info("Waiting for data stream");
                    // Waits until the socket is readable; readable with nothing to read means the
                    // client has gone, which ends the loop.
                    while (rest == null && !m_NetworkStream.DataAvailable)
                        if (clientSocket.Client.Poll(Timeout.Infinite, SelectMode.SelectRead) && clientSocket.Available == 0)
                            throw new IOException("The client closed the connection.");
                    Log.Info("data stream available");

                    // Reads whatever has arrived so far. One read can hold part of a WebSocket
                    // frame or several frames: a part is kept until the rest arrives, and what
                    // follows a frame is handled as a read of its own.
                    byte[] bytes = rest ?? new byte[clientSocket.Available];
                    if (rest == null)
                        m_NetworkStream.Read(bytes, 0, bytes.Length);
                    rest = null;
                    // How many bytes of this read the decoded frame took.
                    int used = 0;
                    Log.Info(BitConverter.ToString(bytes));

                    //translate bytes of request to string
                    String data = System.Text.Encoding.UTF8.GetString(bytes);

                    // A read that starts with GET is taken as the WebSocket opening handshake.
                    if (Regex.IsMatch(data, "^GET"))
                    {
                        Log.Info("GET received");

                        const string eol = "\r\n"; // HTTP/1.1 defines the sequence CR LF as the end-of-line marker

                        // Builds the RFC 6455 accept key: SHA-1 of the client's Sec-WebSocket-Key
                        // joined with the fixed GUID, then Base64 encoded. The response must end
                        // with a blank line.
                        Byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols" + eol
                            + "Connection: Upgrade" + eol
                            + "Upgrade: websocket" + eol
                            + "Sec-WebSocket-Accept: " + Convert.ToBase64String(
                                System.Security.Cryptography.SHA1.Create().ComputeHash(
      Encoding.UTF8.GetBytes(new Regex("Sec-WebSocket-Key: (.*)").Match(data).Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")
                                )) + eol
                            + eol);

                        m_NetworkStream.Write(response, 0, response.Length);
                        // From here on, Write relays to the browser instead of sending canned
                        // replies.
                        m_clientConnected = true;
                    }
                    else if (bytes.Length > 1)
                    {
                        Log.Debug("RFC- byte 2 :" + bytes[1]);
                        // The second byte of a frame holds the mask bit plus the 7-bit payload
                        // length. 0xFE means masked with a 126 length marker, so a 16-bit length
                        // follows in bytes 2 and 3. 0x80 means masked with an empty payload. A read
                        // that continues a buffered first part goes to the default branch, whatever
                        // its own second byte.
                        switch (m_bytebuff != null ? (byte)0 : bytes[1])
                        {
                            case 0x80:
                                Log.Debug("case 128: Do not process. break");
                                used = 6;
                                break;
                            case 0xFE:       //254: Send text
                                if (m_nDatalen == 0 && m_bytebuff == null && bytes.Length >= 4)
                                {
                                    // Big-endian 16-bit payload length. For example, bytes 0x01
                                    // 0x2C give 300.
                                    m_nDatalen = ((bytes[2] & 0xFF) << 8) | (bytes[3] & 0xFF);
                                    // The 8 bytes are the 2-byte header, the 2-byte extended
                                    // length and the 4-byte mask key. If the payload is longer
                                    // than what remains in this read, the bytes are kept and
                                    // joined with the next read. Bytes past the payload belong
                                    // to the next frame.
                                    if (m_nDatalen > bytes.Length - 8)
                                    {
                                        Log.Debug("Buffer first packet, multiple expected.");
                                        m_bytebuff = new byte[bytes.Length];
                                        Buffer.BlockCopy(bytes, 0, m_bytebuff, 0, m_bytebuff.Length);
                                    }
                                    else
                                    {
                                        used = m_nDatalen + 8;
                                        string hexstr = RENBEREN.Device.Util.Conversion.Decode(bytes);
                                        Log.Debug("decode and notify " + hexstr);
                                        Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                                        // The thread name carries the milliseconds since the Unix
                                        // epoch, taken from local time.
                                        nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                                        // The event is raised on a new thread so this read loop is
                                        // never blocked by handlers.
                                        nt.Start(hexstr);
                                        m_nDatalen = 0;
                                        m_bytebuff = null;
                                    }
                                }
                                Log.Debug("case 25 break");
                                break;
                            default:
                                // A read that follows a buffered first part is appended to it. The
                                // frame is decoded once all of its payload is there; until then the
                                // joined bytes are kept for the next read.
                                if (m_nDatalen > 0 && m_bytebuff != null)
                                {
                                    byte[] package = new byte[m_bytebuff.Length + bytes.Length];
                                    Buffer.BlockCopy(m_bytebuff, 0, package, 0, m_bytebuff.Length);
                                    Buffer.BlockCopy(bytes, 0, package, m_bytebuff.Length, bytes.Length);
                                    if (m_nDatalen > package.Length - 8)
                                    {
                                        m_bytebuff = package;
                                        break;
                                    }
                                    used = m_nDatalen + 8 - m_bytebuff.Length;
                                    string hexstr = RENBEREN.Device.Util.Conversion.Decode(package);
                                    Log.Debug("decode and notify " + hexstr);
                                    Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                                    nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                                    nt.Start(hexstr);
                                    m_nDatalen = 0;
                                    m_bytebuff = null;
                                }
                                else if (bytes.Length > 6)
                                {
                                    // A frame with a 7-bit length: header, mask key if masked, payload.
                                    if ((bytes[1] & 0x7F) < 126)
                                        used = ((bytes[1] & 0x80) != 0 ? 6 : 2) + (bytes[1] & 0x7F);
                                    string hexstr = RENBEREN.Device.Util.Conversion.Decode(bytes);
                                    Log.Debug("decode and notify " + hexstr);
                                    Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                                    nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                                    nt.Start(hexstr);
                                    m_nDatalen = 0;
                                    m_bytebuff = null;
                                }
                                // Any partial state is always dropped after the default branch.
                                m_nDatalen = 0;
                                m_bytebuff = null;
                                Log.Debug("default: break");
                                break;
                        }
                        if (used > 0 && used < bytes.Length)
                        {
                            rest = new byte[bytes.Length - used];
                            Buffer.BlockCopy(bytes, used, rest, 0, rest.Length);
                        }
                    }
                    Log.Info("Exit");
                }
            }
            catch (Exception err)
            {
                Log.Error("Cannot start web socket server", err);
                m_connected = false;
                // Write answers from the canned replies again instead of the closed stream.
                m_clientConnected = false;
                if (m_NetworkStream != null)
                    m_NetworkStream.Close();
                serverSocket.Stop();
                serverSocket = null;
            }
        }

        /// <summary>
        /// Thread entry point. It unwraps the hex string and raises DataReceived.
        /// </summary>
        private void fireSimulatorEvent(object obj)
        {
            Log.Info("Enter");
            OnReceivedData(obj as string);
            Log.Info("Exit");
        }


        /// <summary>
        /// Only msgstr and data are used. The 100 ms sleep spaces each reply after the request, as
        /// a real terminal would.
        /// </summary>
        public void Write(string msgstr, byte[] data, int len, int offset)
        {
            Log.Info("Enter");
            Thread.Sleep(100);

            if (m_clientConnected)
            {
                // Sends the already encoded bytes to the browser unchanged.
                m_NetworkStream.Write(data, 0, data.Length);            //send back to client
            }
            else
            if (msgstr.IndexOf(CMD_OFFLINE) != -1)
            {
                Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                // The reply is a bare ACK, the hex string "06".
                nt.Start("06");
            }
            else if (msgstr.IndexOf(CMD_ONLINE) != -1)
            {
                Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                nt.Start("060230312E3030303030303030032C");
            }
            else if (msgstr.IndexOf("07.") != -1)
            {
                Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                nt.Start("060230372E494E474E41521C6953433235301C304953433235302D33315032353932411C36353533361C3133313037321C303030301C303430311C333830361C313430341C303030301C303030301C4E2F411C4E2F411C38303432333236301C303436371C303438381C303130311C303330381C303231311C303337331C303032361C303230341C4E4F4E451C5945530374");
            }
            else if (msgstr.IndexOf(CMD_CFG_WRITE) != -1)
            {
                Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                nt.Start("060236302E320319");
            }
            else if (msgstr.IndexOf(CMD_KSN) != -1)
            {
                Thread nt = new Thread(new ParameterizedThreadStart(fireSimulatorEvent));
                nt.Name = "OnReceivedData " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                nt.Start("060232392E32303030303831304B534E5F303D46464646353330313237303030303230303036310A4B534E5F343D46464646373338313339303030303230303036330A032E");
            }
            else
            {
                Log.Info("Message not written");
            }
            
            Log.Info("Exit");
        }

        /// <summary>
        /// Both methods reset only the simulated count, because there is no real buffer to clear.
        /// </summary>
        public void DiscardInBuffer()
        {
            bytesToRead = 0;
        }

        public void DiscardOutBuffer()
        {
            bytesToRead = 0;
        }
    }
}
