/*
 * Checks that MessageBuilder wraps terminal text as STX, text, ETX and an LRC byte, and that
 * request dictionaries become field-separated request text. It also checks that Conversion.Decode
 * unmasks client WebSocket frames in the 7-bit, 16-bit and 64-bit length forms, and that
 * EncodeMessageToSend writes unmasked frames. Frame and ClientFrame build the expected and input
 * bytes by hand. The simulator test points the SDK's global SimPort setting at its own port and
 * restores it in a finally block before it talks to the simulator over a raw socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RENBEREN.Device.Comm;
using RENBEREN.Device.Terminal.Telium.RBA;
using RENBEREN.Device.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The terminal frames (STX text ETX LRC) and the WebSocket codec, against frames made by hand.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// The LRC is passed as a literal rather than computed, so each expected frame does not
        /// depend on the checksum code under test.
        /// </summary>
        private static byte[] Frame(string text, byte lrc)
        {
            return new byte[] { 0x02 }.Concat(Encoding.ASCII.GetBytes(text)).Concat(new byte[] { 0x03, lrc }).ToArray();
        }

        [Fact]
        public void FramesCarryTheLrcOfTheBytesAfterStx()
        {
            // The LRCs of the simulator's canned replies: 01.00000000 -> 2C, 60.2 -> 19.
            Assert.Equal(Frame("01.00000000", 0x2C), MessageBuilder.BuildMessage("01.00000000"));
            // The byte[] overload of BuildMessage must frame exactly as the string overload does.
            Assert.Equal(Frame("60.2", 0x19), MessageBuilder.BuildMessage(Encoding.ASCII.GetBytes("60.2")));
            // The protocol constants must stay byte-equal to frames built from their text, LRC
            // included.
            Assert.Equal(Frame("01.00000000", 0x2C), RBAProtocolConst.ONLINE);
            Assert.Equal(Frame("00.0000", 0x2D), RBAProtocolConst.OFFLINE);
            Assert.Equal(Frame("29.00000810", 0x2F), RBAProtocolConst.CHECK_KEYS);
        }

        [Fact]
        public void CardReadAndEmvRequestsAreBuiltFromTheRequestData()
        {
            byte[] read = MessageBuilder.Buildx17Message(new Dictionary<string, string> { { "Readers", "MS" }, { "Prompt", "Insert card" } });
            // Starting at index 1 skips STX, and length minus 3 also drops ETX and the LRC,
            // leaving only the request text.
            Assert.Equal("23.Insert card\x1c\x1cMS", Encoding.ASCII.GetString(read, 1, read.Length - 3));
            byte[] amount = MessageBuilder.BuildEMVMessage(13, new Dictionary<string, string> { { "amount", "12.50" } });
            // The amount loses its decimal point: 12.50 goes out as 1250 after the message number
            // 13.
            Assert.Equal("13.1250", Encoding.ASCII.GetString(amount, 1, amount.Length - 3));
            byte[] decision = MessageBuilder.BuildEMVMessage(3304, new Dictionary<string, string> { { "8A", "00" } });
            // The code 3304 splits into message 33 and subtype 04; tag 8A with value 00 follows a
            // field separator as T8A:02:a00.
            Assert.Equal("33.04.0000\x1cT8A:02:a00", Encoding.ASCII.GetString(decision, 1, decision.Length - 3));
        }

        [Fact]
        public void DecodeUnmasksClientFramesOfEachLengthForm()
        {
            byte[] mask = { 0x37, 0xFA, 0x21, 0x3D };
            // Each size selects one length form: 2 fits the 7-bit byte, 202 needs the 16-bit form,
            // and 70000 needs the 64-bit form.
            foreach (int size in new[] { 2, 202, 70000 })
            {
                // The final 'Z' makes a dropped or shifted last byte show up as a mismatch.
                string text = new string('A', size - 1) + "Z";
                byte[] payload = Encoding.UTF8.GetBytes(text).Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray();
                // 0x81 is FIN plus the text opcode.
                List<byte> frame = new List<byte> { 0x81 };
                // Client frames set the mask bit 0x80 in the length byte, so 0xFE is 126 (16-bit
                // length follows) and 0xFF is 127 (64-bit length follows).
                if (size < 126)
                    frame.Add((byte)(0x80 | size));
                else if (size <= ushort.MaxValue)
                    frame.AddRange(new byte[] { 0xFE, (byte)(size >> 8), (byte)size });
                else
                    frame.AddRange(new byte[] { 0xFF, 0, 0, 0, 0, 0, (byte)(size >> 16), (byte)(size >> 8), (byte)size });
                frame.AddRange(mask);
                frame.AddRange(payload);
                Assert.Equal(text, Conversion.Decode(frame.ToArray()));
            }
            // A close frame with a status code decodes to its text instead of throwing.
            Assert.StartsWith("\x03", Conversion.Decode(new byte[] { 0x88, 0x02, 0x03, 0xE8 }));
        }

        /// <summary>
        /// A client text frame of hex text, masked with 0xCE in every mask byte: '0' goes out as 0xFE.
        /// </summary>
        private static byte[] ClientFrame(string hex)
        {
            // Only the 7-bit and 16-bit length forms are built, so the hex text may be at most
            // 65535 characters.
            byte[] length = hex.Length < 126 ? new[] { (byte)(0x80 | hex.Length) } : new byte[] { 0xFE, (byte)(hex.Length >> 8), (byte)hex.Length };
            // All four mask bytes are equal, so a byte's masked value does not depend on its
            // position in the payload.
            return new byte[] { 0x81 }.Concat(length).Concat(new byte[] { 0xCE, 0xCE, 0xCE, 0xCE }).Concat(hex.Select(c => (byte)(c ^ 0xCE))).ToArray();
        }

        [Fact]
        public void SimulatorTakesClientFramesThatArriveTogetherOrSplitOverReads()
        {
            // The test uses its own port, written into the SDK settings before the simulator is
            // created.
            int port = TestSettings.SimPort + 1;
            BlockingCollection<string> received = new BlockingCollection<string>();
            TcpClient client = null;
            TestSettings.Set(typeof(RENBEREN.DeviceManager), "RENBEREN.Properties.Settings", "SimPort", port);
            try
            {
                // DataReceived bytes are recorded as uppercase hex without dashes, the same form
                // in which the client sends them.
                new RbaSimulator().DataReceived += (s, e) => received.Add(BitConverter.ToString(e.Data).Replace("-", ""));
                // The connection is retried every 100 ms until it succeeds or 20 seconds pass.
                for (DateTime end = DateTime.Now.AddSeconds(20); client == null; Thread.Sleep(100))
                {
                    try
                    {
                        client = new TcpClient("127.0.0.1", port);
                    }
                    catch (SocketException)
                    {
                        Assert.True(DateTime.Now < end, "the simulator does not listen on " + port);
                    }
                }
            }
            finally
            {
                // The default port is put back even when connecting fails, so later tests see
                // SimPort again.
                TestSettings.Set(typeof(RENBEREN.DeviceManager), "RENBEREN.Properties.Settings", "SimPort", TestSettings.SimPort);
            }
            using (client)
            {
                NetworkStream stream = client.GetStream();
                // A plain HTTP upgrade over the raw socket, with no TLS.
                byte[] bytes = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
                stream.Write(bytes, 0, bytes.Length);
                bytes = new byte[1024];
                // A single read is expected to hold the whole 101 response.
                Assert.Contains("101 Switching Protocols", Encoding.ASCII.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length)));

                // The client sends the framed card reply as hex text, and the assertions expect
                // DataReceived to deliver the bytes that text spells.
                string card = BitConverter.ToString(MessageBuilder.BuildMessage("23.0M%B4761739001010010^TEST/CARD^2512101123?\x1c;4761739001010010=2512101123?")).Replace("-", "");
                string taken;
                // Two frames in one write: a 16-bit length frame, then a bare ACK.
                bytes = ClientFrame(card).Concat(ClientFrame("06")).ToArray();
                stream.Write(bytes, 0, bytes.Length);
                List<string> both = new List<string>();
                // Up to two messages are taken, each within 10 seconds.
                for (int i = 0; i < 2 && received.TryTake(out taken, 10000); i++)
                    both.Add(taken);
                // Ordering by length makes the check independent of arrival order, since "06" is
                // the shorter message.
                Assert.Equal(new[] { "06", card }, both.OrderBy(m => m.Length));

                // One frame in three writes; the second begins with a byte and then 0xFE.
                bytes = ClientFrame(card);
                // A ClientFrame with a 16-bit length has an 8-byte header, so payload character k
                // sits at byte 8+k. Cutting at 8+idx-1 makes the second write start with the byte
                // before that '0', followed by the '0' sent as 0xFE. For example, if idx is 41,
                // the writes are bytes 0–47, 48–87 and 88 onwards.
                int second = 8 + card.IndexOf('0', 40) - 1, third = second + 40;
                foreach (int[] part in new[] { new[] { 0, second }, new[] { second, third }, new[] { third, bytes.Length } })
                {
                    stream.Write(bytes, part[0], part[1] - part[0]);
                    // The pause makes each write likely to reach the simulator as a separate read.
                    Thread.Sleep(300);
                }
                Assert.True(received.TryTake(out taken, 10000), "no frame");
                Assert.Equal(card, taken);
            }
        }

        [Fact]
        public void ServerFramesAreUnmaskedTextFramesWithBigEndianLengths()
        {
            // Server frames carry no mask bit and no mask key: 0x81, length 2, then '0' and '6'.
            Assert.Equal(new byte[] { 0x81, 0x02, 0x30, 0x36 }, "06".EncodeMessageToSend());
            byte[] medium = new string('x', 300).EncodeMessageToSend();
            // 0x7E (126) announces a 16-bit length, and 0x012C is 300; 4 header bytes plus 300
            // gives 304.
            Assert.Equal(new byte[] { 0x81, 0x7E, 0x01, 0x2C }, medium.Take(4).ToArray());
            Assert.Equal(304, medium.Length);
            byte[] large = new string('x', 70000).EncodeMessageToSend();
            // 0x7F (127) announces an 8-byte big-endian length, and 0x011170 is 70000.
            Assert.Equal(new byte[] { 0x81, 0x7F, 0, 0, 0, 0, 0, 0x01, 0x11, 0x70 }, large.Take(10).ToArray());
        }

        [Fact]
        public void FixJsonUnquotesASerializedArrayOfArrays()
        {
            // Only the string value holding an array of arrays loses its quotes; "b" stays a
            // string.
            Assert.Equal("{\"a\":[[1,2],[3]],\"b\":\"x\"}", SdkWsWrapper.Helpers.JsonHelper.FixJson("{\"a\":\"[[1,2],[3]]\",\"b\":\"x\"}"));
        }
    }
}
