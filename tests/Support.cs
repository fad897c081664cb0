/*
 * Shared helpers for the tests. TestSettings writes the device SDK's and the REST client's
 * Properties.Settings inside the test process through reflection. MonoProcess runs programs from
 * the build output under mono, collects their output, and polls for text or a listening port.
 * PosClient speaks the client side of a TLS WebSocket connection. Tests run one at a time because
 * they share fixed ports and these process-wide settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The settings of the device SDK and the host client inside the test process. Mono reads
    /// Properties.Settings from the entry program's config, which a test run does not have, so
    /// they are set here; the ports differ from the service's (WrapperService/App.config).
    /// </summary>
    public static class TestSettings
    {
        /// <summary>
        /// Constants are inlined by C#, so reading SimPort or HostPort does not run the static
        /// constructor.
        /// </summary>
        public const int SimPort = 19989, HostPort = 18080;

        /// <summary>
        /// Runs once, before the first call to Set or Apply, so a test's own Set call is applied
        /// after these defaults.
        /// </summary>
        static TestSettings()
        {
            Set(typeof(RENBEREN.DeviceManager), "RENBEREN.Properties.Settings", "ConnectionType", "SIM");
            Set(typeof(RENBEREN.DeviceManager), "RENBEREN.Properties.Settings", "WsIp", "127.0.0.1");
            Set(typeof(RENBEREN.DeviceManager), "RENBEREN.Properties.Settings", "SimPort", SimPort);
            // Only the QA URL is redirected, to HostPort on the local machine.
            Set(typeof(SdkRemote.remote.rest.RemoteClient), "SdkRemote.Properties.Settings", "RestServiceURL_QA", "http://127.0.0.1:" + HostPort + "/api/transaction");
        }

        public static void Set(Type inAssembly, string className, string name, object value)
        {
            // The settings class is looked up by full name in the assembly of the given type. If
            // the name is absent, GetType returns null and the next line throws. The value is
            // written through the static Default instance's indexer.
            Type settings = inAssembly.Assembly.GetType(className);
            ((System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null))[name] = value;
        }

        /// <summary>
        /// Calling Apply runs the static constructor, and the method itself does nothing.
        /// </summary>
        public static void Apply()
        {
        }
    }

    /// <summary>
    /// Starts a program of the build output (a stand-in or the service) under Mono and ends it.
    /// </summary>
    public sealed class MonoProcess : IDisposable
    {
        /// <summary>
        /// The started programs use the test assembly's directory as their working directory, so
        /// they are found in the build output.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process process;
        /// <summary>
        /// Standard output and error are appended from the process's reader threads, so every
        /// access locks the builder.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public MonoProcess(string program, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The MONO_IOMAP variable tells Mono in the started process to map file paths without
            // regard to case or separator style.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            // e.Data is null when the stream ends, which appends an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            // The handlers are attached before reading starts, so no early line is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static MonoProcess Host(int port, decimal declineAbove)
        {
            MonoProcess host = new MonoProcess("mono", "HostStandIn.exe " + port + " changeit " + declineAbove);
            host.WaitFor("listening", 20);
            return host;
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool HasExited
        {
            get { return process.HasExited; }
        }

        public void WaitFor(string text, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms and fails with everything collected so far once the deadline
            // passes.
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.Now < end, "no '" + text + "' in:\n" + Output);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until a program listens on the port: a connection to it is accepted.
        /// </summary>
        public static void WaitForPort(int port, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    // The listening program sees an accepted connection that closes at once.
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Assert.True(DateTime.Now < end, "nothing listens on " + port);
                    Thread.Sleep(200);
                }
            }
        }

        public bool WaitForExit(int seconds)
        {
            // Returns false on timeout and leaves the process running; Dispose kills it.
            return process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            // The process is killed only if it is still running, and then given up to 5 seconds to
            // end.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
        }
    }

    /// <summary>
    /// A point-of-sale page's side of the wss connection: TLS, the upgrade, masked client frames.
    /// </summary>
    public sealed class PosClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly SslStream ssl;
        public string Handshake;

        public PosClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            // The validation callback returns true, so the handshake completes with whatever
            // certificate the service presents.
            ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
            // Only TLS 1.2 is offered, and certificate revocation is not checked.
            ssl.AuthenticateAsClient("127.0.0.1", null, System.Security.Authentication.SslProtocols.Tls12, false);
            // With a 30-second read timeout, a frame that never arrives ends in an IOException
            // instead of a hang.
            ssl.ReadTimeout = 30000;
            // A GUID supplies 16 random bytes, encoded as the base64 key the upgrade request
            // carries.
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n"));
            byte[] buffer = new byte[4096];
            // A single read is expected to hold the whole upgrade response.
            Handshake = Encoding.ASCII.GetString(buffer, 0, ssl.Read(buffer, 0, buffer.Length));
            // The expected accept value is the base64 SHA-1 of the key joined with the WebSocket
            // protocol's fixed GUID.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Assert.Contains("101 Switching Protocols", Handshake);
            Assert.Contains("Sec-WebSocket-Accept: " + accept, Handshake);
        }

        private void Write(byte[] bytes)
        {
            ssl.Write(bytes, 0, bytes.Length);
            ssl.Flush();
        }

        /// <summary>
        /// One masked frame with the given opcode (1 text, 8 close, 9 ping).
        /// </summary>
        public void SendFrame(int opcode, byte[] payload)
        {
            // The FIN bit is always set, so each payload goes out as a single unfragmented frame.
            List<byte> frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126)
                frame.Add((byte)(0x80 | payload.Length));
            else
                frame.AddRange(new byte[] { 0xFE, (byte)(payload.Length >> 8), (byte)payload.Length });
            // Client frames must be masked; a fixed mask keeps the bytes repeatable.
            byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
            frame.AddRange(mask);
            frame.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i % 4])));
            Write(frame.ToArray());
        }

        public void Send(string json)
        {
            SendFrame(1, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// The next frame from the server: its opcode and payload text.
        /// </summary>
        public KeyValuePair<int, string> ReceiveFrame()
        {
            byte[] head = ReadExactly(2);
            // Server frames are unmasked, so the mask bit is dropped and no mask key is read. For
            // example, 0x81 0x7E followed by 0x01 0x2C gives a length of 300.
            long len = head[1] & 0x7F;
            if (len == 126)
            {
                byte[] ext = ReadExactly(2);
                len = (ext[0] << 8) | ext[1];
            }
            else if (len == 127)
            {
                // The eight length bytes are folded big-endian into a long.
                len = ReadExactly(8).Aggregate(0L, (acc, b) => (acc << 8) | b);
            }
            // The opcode is the low nibble of the first byte; the FIN bit is ignored, so each
            // frame is read as complete on its own.
            return new KeyValuePair<int, string>(head[0] & 0x0F, Encoding.UTF8.GetString(ReadExactly((int)len)));
        }

        /// <summary>
        /// Reads frames until one contains the text; returns it, and the ones before it in Seen.
        /// </summary>
        public string ReceiveUntil(string text)
        {
            while (true)
            {
                string message = ReceiveFrame().Value;
                // Seen keeps every frame read here, the matching one included, across all calls.
                Seen.Add(message);
                if (message.Contains(text))
                    return message;
            }
        }

        public readonly List<string> Seen = new List<string>();

        /// <summary>
        /// Asks GetStatus until the terminal status contains the text; returns it.
        /// </summary>
        public string WaitForStatus(string text, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string status;
            while (true)
            {
                // Each round sends a new GetStatus and skips any other frames until one with
                // TerminalStatus arrives.
                Send("{\"Request\":\"GetStatus\"}");
                if ((status = ReceiveUntil("TerminalStatus")).Contains(text))
                    return status;
                // Fails with the last status once the deadline passes; otherwise it asks again
                // after half a second.
                Assert.True(DateTime.Now < end, "no '" + text + "' in:\n" + status);
                Thread.Sleep(500);
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked for, so the loop continues until count
                // bytes arrive; 0 means the server closed the connection.
                int n = ssl.Read(bytes, read, count - read);
                if (n <= 0)
                    throw new IOException("connection closed");
                read += n;
            }
            return bytes;
        }

        public void Dispose()
        {
            // Closes the socket without sending a close frame.
            tcp.Close();
        }

        /// <summary>
        /// Waits a second, then reads and drops the frames that have arrived.
        /// </summary>
        public void Drain()
        {
            Thread.Sleep(1000);
            // Available counts bytes still unread on the socket, so the loop stops once none are
            // waiting there.
            while (tcp.Available > 0)
                ReceiveFrame();
        }
    }
}
