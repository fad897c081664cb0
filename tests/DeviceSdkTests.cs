/*
 * Checks the device layer against a connected terminal, then runs the static parsers on hand-built
 * frames. Frame puts a raw prefix, such as one ACK byte, ahead of a message from MessageBuilder,
 * so the parsers get the bytes a serial read would hand them. The card, tag-list and status tests
 * all build their input with it. The routing test subclasses DeviceImplementation to record which
 * actions reach its device handler. The signature test decodes one byte string to points, then
 * loads and draws it through SigDecoder into a temporary PNG that it reads back and deletes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using RENBEREN;
using RENBEREN.Device;
using RENBEREN.Device.Data;
using RENBEREN.Device.Terminal.Telium;
using RENBEREN.Device.Terminal.Telium.RBA;
using RENBEREN.Device.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device SDK's start-up through DeviceManager (SIM, the terminal stand-in), and the
    /// parsing rules its jobs rest on: track data, EMV tag lists, 33.01 status, signature points.
    /// </summary>
    [Collection("Device SDK")]
    public class DeviceSdkTests
    {
        /// <summary>
        /// Field separator, ASCII 0x1C, that the frames below put between tracks, tags and the
        /// other fields.
        /// </summary>
        private const char FS = '\x1C';

        /// <summary>
        /// xUnit supplies the DeviceSdk shared by the "Device SDK" collection, so that object
        /// exists before any test here runs.
        /// </summary>
        public DeviceSdkTests(DeviceSdk sdk)
        {
        }

        /// <summary>
        /// An empty prefix gives the built message alone, and "\x06" puts one ACK byte before it,
        /// which is how a reply after an acknowledgement arrives.
        /// </summary>
        private static byte[] Frame(string prefix, string text)
        {
            byte[] frame = MessageBuilder.BuildMessage(text);
            // Encoding.ASCII maps each prefix char to one byte, so "\x06" stays a single 0x06 byte
            // ahead of the frame.
            return Encoding.ASCII.GetBytes(prefix).Concat(frame).ToArray();
        }

        [Fact]
        public void StartUpDetectsTheTerminal()
        {
            Dictionary<string, string> status = DeviceManager.Instance.TerminalStatus();
            Assert.Equal("true", status["Online"]);
            Assert.Equal("iSC250", status["TERM"]);
            Assert.Equal("0ISC250-31P2592A", status["SN"]);
            Assert.Equal("1404", status["APP_VER"]);
            // Only the presence of a version is checked, because its text is not pinned by these
            // tests.
            Assert.False(string.IsNullOrEmpty(status["SDK_Version"]));
        }

        /// <summary>
        /// Records the action name of each request that DeviceImplementation passes to its device
        /// handler, so a test can see which requests were routed there.
        /// </summary>
        private sealed class RoutedRequests : DeviceImplementation
        {
            /// <summary>
            /// Filled in call order by ProcessDeviceRequest.
            /// </summary>
            public readonly List<string> Device = new List<string>();

            protected override void ProcessDeviceRequest(string actionName, Dictionary<string, string> data)
            {
                Device.Add(actionName);
            }
        }

        [Fact]
        public void RequestsOfTypeDeviceReachTheDeviceHandler()
        {
            RoutedRequests impl = new RoutedRequests();
            // RequestType "Device" is what sends this request to ProcessDeviceRequest, and the
            // assertion expects "Reset" there exactly once.
            impl.ProcessAction("Reset", new Dictionary<string, string> { { "Request", "Reset" }, { "RequestType", "Device" } });
            // The list is checked only after Close and Dispose, so the recorded call has to
            // survive both.
            impl.Close();
            impl.Dispose();
            Assert.Equal(new[] { "Reset" }, impl.Device);
        }

        [Fact]
        public void TerminalStatusWithoutADetectedTerminalSaysNotAttached()
        {
            // What a failed serial detection leaves: no message handler, no configuration manager.
            Dictionary<string, string> status = new TeliumManager().TerminalStatus();
            // The keys are present even when nothing was detected, and only their values differ,
            // so indexing them does not throw.
            Assert.Equal("false", status["Online"]);
            Assert.Equal("Device Not Attached", status["Status"]);
        }

        [Fact]
        public void TrackDataAfterAnAckWithEncryptedTracksGivesCardKsnAndCipherText()
        {
            // Track 1 runs from '%' to the first FS and track 2 from ';' to the next one. The last
            // field splits at ':' into the KSN, a track count of 2 and the cipher text.
            MsrModel card = MessageParser.ParseIsoData(Frame("\x06", "23.0M%B4761739001010010^DOE/JANE^2512101123?" + FS
                + ";4761739001010010=2512101123?" + FS + "FFFF9876543210E00002:2:0A1B2C3D4E5F"));
            Assert.Equal('M', card.Source);
            // The name field DOE/JANE between the track 1 carets splits at '/' into the last name,
            // then the first name.
            Assert.Equal("DOE", card.LastName);
            Assert.Equal("JANE", card.FirstName);
            // The track 1 string stops before its '?' end sentinel, while the track 2 string keeps
            // its own.
            Assert.Equal("%B4761739001010010^DOE/JANE^2512101123", card.Track1DataString);
            Assert.Equal(";4761739001010010=2512101123?", card.Track2DataString);
            // These come from track 2 "4761739001010010=2512101123": the 16 digits before '=',
            // then the next 4 (2512) as expiry and the 3 after them (101) as service code.
            Assert.Equal("4761739001010010", card.AccountNumber);
            Assert.Equal("2512", card.ExpirationDate);
            Assert.Equal("101", card.ServiceCode);
            Assert.Equal("FFFF9876543210E00002", card.KSN);
            Assert.Equal(2, card.EncryptedTracks);
            Assert.Equal("0A1B2C3D4E5F", card.EncryptedData);
        }

        [Fact]
        public void TrackOneIsCopiedFromItsStartSentinelWhereverTheFrameBegins()
        {
            // A byte that is neither ACK nor STX before the frame puts track 1 at offset 7.
            byte[] data = new byte[] { 0xFF }.Concat(MessageBuilder.BuildMessage("23.0M%B4761739001010010^DOE/JANE^2512101123?" + FS
                + ";4761739001010010=2512101123?")).ToArray();
            MsrModel card = MessageParser.ParseIsoData(data);
            Assert.Equal('M', card.Source);
            // Unlike Track1DataString above, the raw bytes keep the closing '?'.
            Assert.Equal("%B4761739001010010^DOE/JANE^2512101123?", Encoding.ASCII.GetString(card.Track1Data));
        }

        [Fact]
        public void ShortCardDataIsKeptAsNonIsoText()
        {
            // Source 'H' with a field that has no '%' or ';' sentinel yields no ISO tracks, so the
            // text goes to NonIsoDataString and no account number is set. Only the start is
            // compared, so whatever the trailing separators add does not matter.
            MsrModel card = MessageParser.ParseIsoData(Frame("", "23.0H" + FS + "LOYALTY77" + FS + FS));
            Assert.Equal('H', card.Source);
            Assert.StartsWith("LOYALTY77", card.NonIsoDataString);
            Assert.Null(card.AccountNumber);
        }

        [Fact]
        public void EmvTagListsDropThePrefixAndFormatAndRefuseABrokenTag()
        {
            // Each tag field is a type letter (T or D), the tag, a two-digit length, a format
            // letter (h or a) and then the value. The key keeps only the tag, and the value loses
            // the format letter.
            string frame = Encoding.ASCII.GetString(Frame("\x06", "33.05.0000" + FS + "T9F27:01:h40" + FS + "D1003:01:aA" + FS + "T5F20:08:aDOE/JANE"));
            Dictionary<string, EmvTag> tags = MessageParser.ParseEMVTagsList(frame);
            // The test expects the keys in frame order, with the D-typed 1003 included among them.
            Assert.Equal(new[] { "9F27", "1003", "5F20" }, tags.Keys.ToArray());
            Assert.Equal("01", tags["9F27"].Length);
            Assert.Equal("40", tags["9F27"].Value);
            Assert.Equal("DOE/JANE", tags["5F20"].Value);

            // "T57:13h" lacks the colon before its format letter, so the whole list is refused
            // with null, even though the T5A field after it is well formed.
            Assert.Null(MessageParser.ParseEMVTagsList(Encoding.ASCII.GetString(Frame("", "33.02.0000" + FS + "T57:13h4761739001010010" + FS + "T5A:08:h4761739001010010"))));
        }

        /// <summary>
        /// Pairs each tag with its value and gives it the byte length of that hex value as two
        /// digits. For example, "1234567890ABCDEF" has 16 chars and gets "08", and a one-char value
        /// such as "D" gets "00". The i + 1 bound ignores an odd trailing argument.
        /// </summary>
        private static Dictionary<string, EmvTag> Tags(params string[] tagValues)
        {
            Dictionary<string, EmvTag> tags = new Dictionary<string, EmvTag>();
            for (int i = 0; i + 1 < tagValues.Length; i += 2)
                tags.Add(tagValues[i], new EmvTag(tagValues[i], (tagValues[i + 1].Length / 2).ToString("00"), tagValues[i + 1]));
            return tags;
        }

        [Fact]
        public void EmvTagsBecomeTheKeysTheWrapperReads()
        {
            // With a second argument of 3, the same 4F tag that 7 turns into USDBTAID below is
            // left out, so the AID keys depend on that argument as well as on the tags.
            Dictionary<string, string> online = Conversion.EMVTagsToDictionary(Tags("99", "1234567890ABCDEF", "DFEE12", "FFFF9876543210E00001",
                "9F34", "420300", "1003", "D", "4F", "A0000000031010"), 3);
            Assert.Equal("1234567890ABCDEF", online["pin"]);
            Assert.Equal("FFFF9876543210E00001", online["KSN"]);
            // cardVerification comes from tag 9F34: 420300 here gives 3, and 010300 below gives 1.
            Assert.Equal("3", online["cardVerification"]);
            // Tag 1003 "D" reads as Declined, while "Z" below reads as Not approved.
            Assert.Equal("Declined", online["outcome"]);
            Assert.False(online.ContainsKey("USDBTAID"));

            Dictionary<string, string> aid = Conversion.EMVTagsToDictionary(Tags("4F", "A0000000031010", "9F34", "010300", "1003", "Z"), 7);
            Assert.Equal("A0000000031010", aid["USDBTAID"]);
            Assert.Equal("0", aid["USDBTAIDFlag"]);
            Assert.Equal("1", aid["cardVerification"]);
            Assert.Equal("Not approved", aid["outcome"]);
        }

        [Fact]
        public void EmvStatusHeaderAndFlagsAreReadInTheirOrder()
        {
            // status 00, packet 1, type 0, transaction 01, then chipCard..onlinePinEntered (26 flags).
            EMVStatusDataModel status = Conversion.ParseEMVStatusObj(Frame("\x06", "33.01.001001IS-MA" + new string('-', 18) + "S-1"));
            Assert.Equal(0, status.statusCode);
            Assert.Equal(1, status.packetNumber);
            Assert.Equal(0, status.packetType);
            Assert.Equal(1, status.transactionCode);
            Assert.Equal('I', status.chipCard);
            Assert.Equal('S', status.emvProcessStatus);
            Assert.Equal('M', status.languageSelectionStatus);
            Assert.Equal('S', status.signatureRequested);
            Assert.Equal('1', status.emvFlowSuspended);
            Assert.Equal('-', status.clessError);
        }

        [Fact]
        public void SignaturePointsRestartAtTheOriginAfterPenUpAndAreMirroredAndDrawn()
        {
            // Relative records from (0,0): (+40,+16), (-8,+24); pen up; relative (+24,+8) from (0,0) again.
            byte[] data = Encoding.ASCII.GetBytes("%\" _# p#! ");
            // In the result, a (-1,-1) point opens each stroke, both at the start and again after
            // pen-up.
            Point[] points = SignatureDecoder.Decode3ByteAscii(data);
            // Y is mirrored within 8..40.
            Assert.Equal("-1,-1 40,32 32,8 -1,-1 24,40", string.Join(" ", points.Select(p => p.X + "," + p.Y)));

            // A unique temporary name keeps separate runs from reading each other's image.
            string file = Path.Combine(Path.GetTempPath(), "sig-" + System.Guid.NewGuid().ToString("N") + ".png");
            // Draw receives no points itself, so it renders what this Load call left in
            // SigDecoder, and Load has to come first.
            SigDecoder.Load(data, data.Length);
            SigDecoder.Draw(file, System.Drawing.Imaging.ImageFormat.Png);
            using (Bitmap image = new Bitmap(file))
            {
                // 41 pixels is one more than the largest coordinate, 40, on either axis.
                Assert.Equal(41, image.Width);
                Assert.Equal(41, image.Height);
                // (36,20) is the midpoint of the segment from (40,32) to (32,8), so it must be
                // drawn black.
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(36, 20).ToArgb());
                // No line joins the end of one stroke (32,8) to the start of the next (24,40).
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(28, 24).ToArgb());
            }
            // Deleted only after the using block has disposed the bitmap, since a Bitmap loaded
            // from a file keeps that file open while it lives.
            File.Delete(file);
        }
    }
}
