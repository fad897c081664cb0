// Stand-in for the card terminal: the terminal-simulator client that the device SDK's SIM mode
// (RbaSimulator) waits for, used only on this machine for runs and tests. It answers every command
// the SDK sends and acts out what a customer does, read from an actions file.
//
// Command line: TerminalStandIn.exe <simPort> <actionsFile> [tcpPort]
//   simPort      the SDK's SimPort. Connects as a WebSocket client to ws://127.0.0.1:<simPort>/,
//                retrying until the SDK listens, and again whenever the connection drops.
//   actionsFile  the customer's actions, one a line. The file is read again whenever its
//                modification time (or size) changes, and actions are then taken from its top.
//   tcpPort      optional. Also listens on 127.0.0.1:<tcpPort> and serves the same protocol as
//                raw frames for the SDK's TcpStream (ACK first, then the response frame).
//
// Actions file ('#' starts a comment, words are separated by blanks, '_' in a name is a blank):
//   swipe <PAN> <LAST/FIRST> <YYMM> [serviceCode]  magnetic stripe, tracks 1 and 2 (default 101)
//   tap <PAN> <YYMM> [serviceCode]                 contactless, track 2 (default 201)
//   keyed <PAN> <YYMM>                             manual entry, track 2 layout, service code 000
//   chip <PAN> <YYMM> [LAST/FIRST] [decline] [debit] [offline] [noiad]  chip card inserted, then the
//                                                  EMV exchange; debit: a US common debit application;
//                                                  offline: the card approves without the host;
//                                                  noiad: no issuer application data (9F10)
//   pin <pinBlock16> <ksn20>                       PIN entered
//   sign <x,y> <x,y> ... [| <x,y> ...]             signature, points 0..2047; '|' lifts the pen
//   button <id>                                    key pressed: the id the SDK reports (two hex
//                                                  digits: 59 = 'Y' = OK, 4E = 'N' = cancel) or
//                                                  the key's own character
//   config <group> <index> <value>                 a configuration value the terminal holds
//                                                  (answers 61.x reads; set when the file loads)
//   silent <id>                                    the next command with this id (e.g. 24) gets
//                                                  no answer, as from a terminal that stopped
//                                                  answering
// Actions are taken in file order, each when the SDK asks for it: swipe, tap, keyed and chip after
// a 23.x card read request, pin after 31.x, sign after 20.x, button after 24.x. A request that
// comes before its action waits for it, so a file written later still serves it.
// chip: sends 23.0S (inserted); after the 13. that follows 33.00 (InitiateEMV) it sends 33.02 with
// the card's tags (a debit card sends 33.07 with its AID there, and 33.02 after the SDK's 33.07);
// after the 13. that follows 04. (RequestEMV) 33.03, the authorisation request (a pin action next
// in the file is taken as the online PIN, tags 99 and DFEE12; otherwise the card asks for a
// signature); after 33.04 33.05 with the card's decision (approved when tag 8A is 00, unless the
// line says decline); an offline card sends that 33.05 (8A Y1) in place of 33.03; after the next
// 00. it sends 09.020201R (card removed).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TerminalStandIn
{
    public static class Program
    {
        private static readonly object logLock = new object();
        private static ActionsFile actions;

        public static int Main(string[] args)
        {
            int simPort, tcpPort = 0;
            if (args.Length < 2 || !int.TryParse(args[0], out simPort) || (args.Length > 2 && !int.TryParse(args[2], out tcpPort)))
            {
                Console.Error.WriteLine("usage: TerminalStandIn.exe <simPort> <actionsFile> [tcpPort]");
                return 2;
            }
            actions = new ActionsFile(Path.GetFullPath(args[1]));
            if (tcpPort > 0)
            {
                new Thread(() => RunTcp(tcpPort)) { IsBackground = true }.Start();
            }
            RunWebSocket(simPort);
            return 0;
        }

        public static void Log(string who, string what)
        {
            lock (logLock)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + who + " " + what);
            }
        }

        /// <summary>
        /// Frame text for the log, control characters named: &lt;STX&gt;23.0M...&lt;ETX&gt;&lt;20&gt;.
        /// </summary>
        public static string Show(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\x02': sb.Append("<STX>"); break;
                    case '\x03': sb.Append("<ETX>"); break;
                    case '\x06': sb.Append("<ACK>"); break;
                    case '\x1C': sb.Append("<FS>"); break;
                    case '\n': sb.Append("<LF>"); break;
                    default:
                        if (c < 0x20 || c > 0x7E)
                            sb.Append('<').Append(((int)c).ToString("X2")).Append('>');
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public static string Show(byte[] bytes)
        {
            return Show(Terminal.Latin1(bytes));
        }

        /// <summary>
        /// Serves one connection: commands are answered as they come, and the actions file is
        /// polled so that actions written later are still taken.
        /// </summary>
        private static void Serve(Link link, Func<string> nextCommand)
        {
            Terminal terminal = new Terminal(link, actions);
            new Thread(link.RunWriter) { IsBackground = true }.Start();
            using (new Timer(_ => terminal.Poll(), null, 200, 200))
            {
                try
                {
                    string body;
                    while ((body = nextCommand()) != null)
                    {
                        Log(link.Name, "recv " + Show(body));
                        terminal.OnCommand(body);
                    }
                }
                finally
                {
                    link.Close();
                }
            }
        }

        private static void RunWebSocket(int port)
        {
            Log("ws", "connecting to ws://127.0.0.1:" + port + "/");
            while (true)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                    client.Close();
                    Thread.Sleep(200);
                    continue;
                }
                try
                {
                    NetworkStream stream = client.GetStream();
                    Handshake(stream, port);
                    Log("ws", "connected");
                    Serve(new WsLink(stream), () => NextWsCommand(stream));
                    Log("ws", "connection closed");
                }
                catch (Exception e)
                {
                    Log("ws", "connection ended: " + e.Message);
                }
                client.Close();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The opening handshake goes out in one write: the SDK reads whatever has arrived and takes
        /// a read starting with GET as the handshake, then looks for "Sec-WebSocket-Key: ".
        /// </summary>
        private static void Handshake(NetworkStream stream, int port)
        {
            byte[] nonce = new byte[16];
            new Random().NextBytes(nonce);
            string key = Convert.ToBase64String(nonce);
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(request, 0, request.Length);

            StringBuilder response = new StringBuilder();
            while (!response.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("closed during the handshake");
                response.Append((char)b);
            }
            string accept;
            using (SHA1 sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            string text = response.ToString();
            if (!text.StartsWith("HTTP/1.1 101") || text.IndexOf(accept) < 0)
                throw new IOException("handshake refused: " + Show(text));
        }

        /// <summary>
        /// Next RBA frame from the SDK: a server text frame whose payload is the frame's text. Returns
        /// the text between STX and ETX, or null when the connection ends.
        /// </summary>
        private static string NextWsCommand(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = ReadExactly(stream, 2);
                if (head == null)
                    return null;
                long len = head[1] & 0x7F;
                if (len >= 126)
                {
                    byte[] ext = ReadExactly(stream, len == 126 ? 2 : 8);
                    if (ext == null)
                        return null;
                    len = 0;
                    foreach (byte b in ext)
                        len = (len << 8) | b;
                }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
                byte[] payload = ReadExactly(stream, (int)len);
                if (payload == null)
                    return null;
                for (int i = 0; mask != null && i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];

                int opcode = head[0] & 0x0F;
                if (opcode == 8)
                    return null;
                if (opcode != 1)
                    continue;
                string text = Encoding.UTF8.GetString(payload);
                int stx = text.IndexOf('\x02');
                int etx = stx < 0 ? -1 : text.IndexOf('\x03', stx);
                if (etx < 0)
                {
                    Log("ws", "recv (not a frame) " + Show(text));
                    continue;
                }
                return text.Substring(stx + 1, etx - stx - 1);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                    return null;
                done += n;
            }
            return buffer;
        }

        private static void RunTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log("tcp", "listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        Log("tcp", "client connected");
                        Serve(new TcpLink(stream), () => NextRawCommand(stream));
                        Log("tcp", "client closed");
                    }
                    catch (Exception e)
                    {
                        Log("tcp", "connection ended: " + e.Message);
                    }
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Next raw frame STX text ETX LRC from the SDK. The SDK's own ACK/NAK bytes for our frames
        /// are logged and skipped. Returns null when the connection ends.
        /// </summary>
        private static string NextRawCommand(NetworkStream stream)
        {
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == 0x06 || b == 0x15)
                {
                    Log("tcp", "recv " + (b == 0x06 ? "<ACK>" : "<NAK>"));
                    continue;
                }
                if (b != 0x02)
                    continue;
                StringBuilder body = new StringBuilder();
                byte lrc = 0;
                while ((b = stream.ReadByte()) >= 0 && b != 0x03)
                {
                    body.Append((char)b);
                    lrc ^= (byte)b;
                }
                int check = stream.ReadByte();
                if (b < 0 || check < 0)
                    return null;
                if ((lrc ^ 0x03) != check)
                    Log("tcp", "bad LRC on " + Show(body.ToString()));
                return body.ToString();
            }
            return null;
        }
    }

    /// <summary>
    /// The actions file. It is shared by all connections; callers lock it.
    /// </summary>
    public class ActionsFile
    {
        private static readonly Dictionary<string, int> Words = new Dictionary<string, int>
        {
            { "swipe", 4 }, { "tap", 3 }, { "keyed", 3 }, { "chip", 3 }, { "pin", 3 }, { "sign", 1 }, { "button", 2 }, { "config", 4 },
            { "silent", 2 }
        };

        private readonly string path;
        private DateTime stamp;
        private long size = -1;
        private readonly List<string[]> queue = new List<string[]>();

        public ActionsFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the file again when it changed; config lines go to setConfig.
        /// </summary>
        public void Refresh(Action<string[]> setConfig)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || (info.LastWriteTimeUtc == stamp && info.Length == size))
                return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return;
            }
            stamp = info.LastWriteTimeUtc;
            size = info.Length;
            queue.Clear();
            foreach (string line in lines)
            {
                int hash = line.IndexOf('#');
                string[] words = (hash < 0 ? line : line.Substring(0, hash)).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                words[0] = words[0].ToLowerInvariant();
                if (!Words.ContainsKey(words[0]) || words.Length < Words[words[0]])
                    Program.Log("file", "ignored line: " + line);
                else if (words[0] == "config")
                    setConfig(words);
                else
                    queue.Add(words);
            }
            Program.Log("file", "loaded " + queue.Count + " action(s) from " + path);
        }

        public string[] Peek()
        {
            return queue.Count > 0 ? queue[0] : null;
        }

        public void Pop()
        {
            queue.RemoveAt(0);
        }
    }

    /// <summary>
    /// One message to the SDK: an ACK, a frame, or an ACK and its response frame.
    /// </summary>
    public class Outgoing
    {
        public bool Ack;
        /// <summary>
        /// Over WebSocket the ACK goes in front of the response frame in the same message.
        /// </summary>
        public byte[] Frame;
    }

    /// <summary>
    /// Sends queued messages in order, about 300 ms apart, each in a write of its own.
    /// </summary>
    public abstract class Link
    {
        private readonly BlockingCollection<Outgoing> outbox = new BlockingCollection<Outgoing>();
        public readonly string Name;
        protected readonly NetworkStream stream;

        protected Link(string name, NetworkStream stream)
        {
            Name = name;
            this.stream = stream;
        }

        public void Enqueue(Outgoing message)
        {
            try
            {
                outbox.Add(message);
            }
            catch (InvalidOperationException)
            {
                // The connection has ended.
            }
        }

        public void Close()
        {
            outbox.CompleteAdding();
        }

        public void RunWriter()
        {
            try
            {
                foreach (Outgoing message in outbox.GetConsumingEnumerable())
                {
                    Write(message);
                    Thread.Sleep(300);
                }
            }
            catch (Exception e)
            {
                Program.Log(Name, "send failed: " + e.Message);
                Close();
            }
        }

        protected abstract void Write(Outgoing message);
    }

    /// <summary>
    /// WebSocket client side: masked text frames whose payload is the hex string of the raw bytes.
    /// </summary>
    public class WsLink : Link
    {
        private readonly Random random = new Random();

        public WsLink(NetworkStream stream) : base("ws", stream)
        {
        }

        protected override void Write(Outgoing message)
        {
            StringBuilder hex = new StringBuilder(message.Ack ? "06" : "");
            if (message.Frame != null)
            {
                foreach (byte b in message.Frame)
                    hex.Append(b.ToString("X2"));
            }
            byte[] payload = Encoding.ASCII.GetBytes(hex.ToString());
            List<byte> frame = new List<byte> { 0x81 };
            if (payload.Length < 126)
            {
                frame.Add((byte)(0x80 | payload.Length));
            }
            else
            {
                frame.Add(0x80 | 126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            byte[] mask = new byte[4];
            random.NextBytes(mask);
            frame.AddRange(mask);
            for (int i = 0; i < payload.Length; i++)
                frame.Add((byte)(payload[i] ^ mask[i % 4]));
            byte[] bytes = frame.ToArray();
            stream.Write(bytes, 0, bytes.Length);
            Program.Log(Name, "send " + (message.Ack ? "<ACK>" : "") + (message.Frame == null ? "" : Program.Show(message.Frame)));
        }
    }

    /// <summary>
    /// Raw TCP side: the ACK as its own write, then the frame, as a real terminal does.
    /// </summary>
    public class TcpLink : Link
    {
        public TcpLink(NetworkStream stream) : base("tcp", stream)
        {
        }

        protected override void Write(Outgoing message)
        {
            if (message.Ack)
            {
                stream.Write(new byte[] { 0x06 }, 0, 1);
                Program.Log(Name, "send <ACK>");
                if (message.Frame != null)
                    Thread.Sleep(300);
            }
            if (message.Frame != null)
            {
                stream.Write(message.Frame, 0, message.Frame.Length);
                Program.Log(Name, "send " + Program.Show(message.Frame));
            }
        }
    }
}
