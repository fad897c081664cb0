namespace SdkWsWrapper.WebSocket
{
    #region Using Directives
    using System.IO;
    using System.Text;
    using Newtonsoft.Json;
    #endregion

    /// <summary>
    /// Class WebSocketHelpers.
    /// </summary>
    public class WebSocketHelpers
    {
        /// <summary>
        /// Writes the contract.
        /// </summary>
        /// <param name="webSocketStream">The web socket stream.</param>
        /// <param name="contract">The contract.</param>
        public static void WriteContract(Stream webSocketStream, object contract)
        {
            // Serializes with Newtonsoft defaults, so property names such as Level3Item's
            // lower-case ones go out exactly as declared.
            var str = JsonConvert.SerializeObject(contract);
            var buffer = Encoding.UTF8.GetBytes(str);

            // The whole message goes out as one text frame with the final bit set; text frames
            // must carry UTF-8, which GetBytes produces.
            Write(webSocketStream, WebSocketOpCode.TextFrame, buffer, true);
        }

        /// <summary>
        /// Writes the text.
        /// </summary>
        /// <param name="webSocketStream">The web socket stream.</param>
        /// <param name="text">The text.</param>
        public static void WriteText(Stream webSocketStream, string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);

            Write(webSocketStream, WebSocketOpCode.TextFrame, buffer, true);
        }

        /// <summary>
        /// Writes the specified web socket stream.
        /// </summary>
        /// <param name="webSocketStream">The web socket stream.</param>
        /// <param name="opCode">The op code.</param>
        /// <param name="payload">The payload.</param>
        /// <param name="isLastFrame">if set to <c>true</c> [is last frame].</param>
        public static void Write(Stream webSocketStream, WebSocketOpCode opCode, byte[] payload, bool isLastFrame)
        {
            using (var ms = new MemoryStream())
            {
                // 0x80 is the final-fragment bit of the first header byte; the low four bits hold
                // the opcode.
                var maskLastFrame = isLastFrame
                    ? (byte)0x80 // final frame.
                    : (byte)0x00; // more frames to follow.

                var frameHeader = (byte)(maskLastFrame | (byte)opCode);

                ms.WriteByte(frameHeader);

                // The mask bit of the second byte stays clear and no masking key is written, so
                // the payload is sent unmasked. Lengths under 126 fit directly in that byte.
                if (payload.Length < 126)
                {
                    var maskLength = (byte)payload.Length;
                    ms.WriteByte(maskLength);
                }
                else if (payload.Length <= ushort.MaxValue)
                {
                    // 126 means the real length follows in the next two bytes, e.g. a 300-byte
                    // text payload gives 0x81, 0x7E, then the two length bytes.
                    const byte maskLength = 126;
                    ms.WriteByte(maskLength);
                    BinaryReaderWriter.WriteUShort((ushort)payload.Length, ms, false);
                }
                else
                {
                    // 127 means the real length follows in the next eight bytes.
                    const byte maskLength = 127;
                    ms.WriteByte(maskLength);
                    BinaryReaderWriter.WriteULong((ulong)payload.Length, ms, false);
                }

                ms.Write(payload, 0, payload.Length);

                // Header and payload are built in memory first so the frame reaches the stream in
                // a single Write call.
                var msg = ms.ToArray();

                webSocketStream.Write(msg, 0, msg.Length);
            }
        }
    }
}
