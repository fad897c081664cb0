/*
 * Drives the running service end to end over one WebSocket connection on port 9999. A host process
 * runs on 8080, and a terminal process on 9989 performs the customer actions written to the
 * actions file. PosApiFixture starts these once for the class and disposes them in reverse order
 * after ending the open transaction and closing the connection. Tests read replies from Pos.Seen
 * and read host and terminal output to see what each side did. Each test begins with Begin, or
 * with Sale, which calls it, to clear actions, end any open transaction and drop old replies, so
 * that one test's leftovers cannot satisfy the next test's waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One running service as the README starts it, with the host stand-in on 8080, the terminal
    /// stand-in on 9989 (one actions file that the tests rewrite) and one POS connection to
    /// wss://127.0.0.1:9999/. The server keeps its state in statics, so the tests share it.
    /// </summary>
    public sealed class PosApiFixture : IDisposable
    {
        /// <summary>
        /// The same path goes to StartService and StopService for this service instance.
        /// </summary>
        public readonly string LockFile = Path.Combine(Path.GetTempPath(), "wrapper-posapi.lock");
        /// <summary>
        /// Given to the terminal process at start, so rewriting this file changes what the terminal
        /// does next.
        /// </summary>
        public readonly string ActionsFile = Path.Combine(MonoProcess.Dir, "pos-actions.txt");
        /// <summary>
        /// Folder under the service directory where receipts the host missed are kept as files
        /// named after their Stin.
        /// </summary>
        public readonly string UnsentFolder = Path.Combine(MonoProcess.Dir, "UnSentFiles");
        /// <summary>
        /// Not readonly: tests that stop the host or reconnect replace Host and Pos, and Dispose
        /// then acts on whichever instances are current.
        /// </summary>
        public MonoProcess Host, Service, Terminal;
        public PosClient Pos;

        public PosApiFixture()
        {
            // Removed before the service starts, so a receipt file from an earlier run is neither
            // resent nor found by the receipt test.
            if (Directory.Exists(UnsentFolder))
                Directory.Delete(UnsentFolder, true);
            // An empty actions file gives the terminal nothing to do until a test writes one.
            File.WriteAllText(ActionsFile, "");
            // Started in the order host, terminal, service, then POS connection, and Dispose
            // undoes them in reverse.
            Host = MonoProcess.Host(8080, 100.00m);
            Terminal = new MonoProcess("mono", "TerminalStandIn.exe 9989 " + ActionsFile);
            Service = ServiceTests.StartService(LockFile);
            Pos = new PosClient(9999);
            // Waits, with a limit of 30, for a status showing Online true, so no test starts
            // before the terminal is seen.
            Pos.WaitForStatus("\"Online\":\"true\"", 30);
        }

        public void Actions(params string[] lines)
        {
            // With no lines this writes an empty file, which is how Begin clears pending actions.
            File.WriteAllLines(ActionsFile, lines);
        }

        /// <summary>
        /// A fresh start for a test: no transaction open, no frames left from the one before.
        /// </summary>
        public void Begin()
        {
            Actions();
            // TransCompleteFlag ends whatever transaction the last test left open. Drain and then
            // Seen.Clear leave Seen holding nothing from before this point.
            Pos.Send("{\"Request\":\"TransCompleteFlag\",\"ManualMode\":\"0\"}");
            Pos.Drain();
            Pos.Seen.Clear();
        }

        /// <summary>
        /// Sends a request and reads the replies up to the one that contains the text.
        /// </summary>
        public string Request(string json, string until)
        {
            Pos.Send(json);
            return Pos.ReceiveUntil(until);
        }

        /// <summary>
        /// The first reply so far that contains the text.
        /// </summary>
        public string Reply(string text)
        {
            // Searches every reply kept since the last clear, so a reply already passed by an
            // earlier wait is still found. The failure message lists them all.
            string reply = Pos.Seen.FirstOrDefault(m => m.Contains(text));
            Assert.True(reply != null, "no reply with '" + text + "' in:\n" + string.Join("\n", Pos.Seen));
            return reply;
        }

        public void Dispose()
        {
            try
            {
                // Ends any open transaction, then sends a close frame (opcode 8, status 1000)
                // before the service is stopped.
                Pos.Send("{\"Request\":\"TransCompleteFlag\"}");
                Pos.Drain();
                Pos.SendFrame(8, new byte[] { 0x03, 0xE8 });
                Pos.Drain();
                ServiceTests.StopService(Service, LockFile);
            }
            finally
            {
                // Runs even when the orderly shutdown throws, so each connection and process is
                // still disposed.
                Pos.Dispose();
                Service.Dispose();
                Terminal.Dispose();
                Host.Dispose();
            }
        }
    }

    /// <summary>
    /// Every request of the POS WebSocket API, as a point-of-sale page sends it.
    /// </summary>
    public class PosApiTests : IClassFixture<PosApiFixture>
    {
        /// <summary>
        /// Action lines for the terminal process. Tests append words such as "offline", "decline"
        /// or "noiad" to Chip.
        /// </summary>
        private const string Swipe = "swipe 4761739001010010 TEST/CARD 2512 101";
        private const string Chip = "chip 4761739001010036 2512 CHIP/CARD";
        private readonly PosApiFixture f;

        public PosApiTests(PosApiFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// The prompt text comes back in the CardRead reply, which is why callers wait for "Insert,
        /// swipe or tap".
        /// </summary>
        private static string EnableCardReader(string amount, string manualMode = "0")
        {
            return "{\"Request\":\"EnableCardReader\",\"transactionType\":\"SALE\",\"transactionSuperType\":\"Credit\",\"amount\":\"" + amount +
                "\",\"readers\":\"MSC\",\"prompt\":\"Insert, swipe or tap\",\"accountId\":\"ACC1\",\"ManualMode\":\"" + manualMode +
                "\",\"SigFlag\":\"0\",\"AdditionalData\":[{\"mid\":\"000003749612\",\"tid\":\"002\",\"bankId\":\"1234\"}]}";
        }

        private static string SendToHost(string type, string amount, string additionalData)
        {
            return "{\"Request\":\"SendToHost\",\"transactionType\":\"" + type + "\",\"transactionSuperType\":\"Credit\",\"amount\":\"" + amount +
                "\",\"accountId\":\"ACC1\",\"AdditionalData\":[{" + additionalData + "}]}";
        }

        /// <summary>
        /// Takes the word characters of the first STIN field. When there is none it returns "",
        /// since a failed Match has an empty group.
        /// </summary>
        private static string Stin(string reply)
        {
            return Regex.Match(reply, "\"STIN\":\"(\\w+)\"").Groups[1].Value;
        }

        /// <summary>
        /// Each text must appear in a later reply than the text before it. FindIndex starts one
        /// past the last match, so two texts in the same reply fail. A missing text gives -1, which
        /// is never greater than at.
        /// </summary>
        private void AssertInOrder(params string[] texts)
        {
            int at = -1;
            foreach (string text in texts)
            {
                int next = f.Pos.Seen.FindIndex(at + 1, m => m.Contains(text));
                Assert.True(next > at, "'" + text + "' not in order in:\n" + string.Join("\n", f.Pos.Seen));
                at = next;
            }
        }

        /// <summary>
        /// EnableCardReader, then the customer's actions once the reader is on (the terminal
        /// stand-in takes a card action as soon as a card read is pending); the replies up to
        /// the one with the text.
        /// </summary>
        private void Sale(string amount, string until, params string[] actions)
        {
            // Actions are written only after the prompt has come back, so they find a card read
            // already pending.
            f.Begin();
            f.Request(EnableCardReader(amount), "Insert, swipe or tap");
            f.Actions(actions);
            f.Pos.ReceiveUntil(until);
        }

        /// <summary>
        /// Waits until the process has written the text after the given output position.
        /// </summary>
        private static void WaitFor(MonoProcess process, int from, string text)
        {
            // Polls up to 100 times at 100 ms, about ten seconds. Searching from the given
            // position skips output written before the step under test.
            for (int i = 0; i < 100 && process.Output.IndexOf(text, from) < 0; i++)
                Thread.Sleep(100);
            Assert.True(process.Output.IndexOf(text, from) >= 0, "no '" + text + "' in:\n" + process.Output.Substring(from));
        }

        [Fact]
        public void CloseEndsTheConnectionAndANewOneIsUpgradedAndAnswersPings()
        {
            // Opcode 8 with status 1000 is a WebSocket close. The service sends a closing text
            // reply, and the next read finds the connection gone.
            f.Pos.SendFrame(8, new byte[] { 0x03, 0xE8 });
            Assert.Contains("Closing WebSocket connection", f.Pos.ReceiveFrame().Value);
            Assert.Equal("connection closed", Assert.Throws<IOException>(() => f.Pos.ReceiveFrame()).Message);
            // The fixture's Pos is replaced, so later tests and Dispose use the new connection.
            f.Pos.Dispose();

            f.Pos = new PosClient(9999);
            // Opcode 9 is a ping, and the answer must be a pong, opcode 10, echoing the same
            // payload.
            f.Pos.SendFrame(9, Encoding.UTF8.GetBytes("are you there"));
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, string>(10, "are you there"), f.Pos.ReceiveFrame());
        }

        [Fact]
        public void GetStatusReportsTheTerminal()
        {
            f.Begin();
            string status = f.Request("{\"Request\":\"GetStatus\"}", "TerminalStatus");
            Assert.Contains("\"Online\":\"true\",\"terminalType\":\"iSC250\",\"serialNumber\":\"0ISC250-31P2592A\",\"SM_VER\":\"0401\",\"OS_VER\":\"3806\",\"APP_VER\":\"1404\"", status);
            // Only the prefix is pinned, not the version that follows it.
            Assert.Contains("\"SDK_Version\":\"DeviceManager Version", status);
        }

        [Fact]
        public void SwipeTapAndKeyedCardsAreAuthorisedOnOkAndTheirReceiptsSent()
        {
            // Each pair is a terminal action and the CardEntryMethod its authorisation should
            // report.
            foreach (string[] card in new[] { new[] { Swipe, "Swiped" }, new[] { "tap 5413330089010012 2612", "Tap" }, new[] { "keyed 371449635398431 2701", "Card Entered" } })
            {
                Sale("12.50", "Transaction Completed", card[0], "button 59");
                AssertInOrder("\"CardRead\",\"Message\":\"Insert, swipe or tap\"", "\"CardData\"", "Transaction Processing", "AuthorizationResponse", "Receipt DataSent Successfully");
                string auth = f.Reply("AuthorizationResponse");
                Assert.Contains("\"Status\":\"1\"", auth);
                Assert.Contains("\"CardEntryMethod\":\"" + card[1] + "\"", auth);
                Assert.Contains("\"OriginalAuthAmount\":\"12.50\"", auth);
                // The receipt is checked on the host side under the Stin that the authorisation
                // returned.
                f.Host.WaitFor("Receipt: recorded for stin " + Stin(auth), 10);
            }
        }

        [Fact]
        public void ChipCardSwipedThenInsertedIsAuthorisedSettledAndReceiptedAtRemoval()
        {
            // The chip card swiped first is met with Chip Card Detected, and the Chip action then
            // inserts it.
            Sale("20.00", "Receipt DataSent Successfully", "swipe 4761739001010036 CHIP/CARD 2512 201", Chip);
            AssertInOrder("Chip Card Detected, Please Insert Card", "Card Inserted", "\"CardData\"", "Do Not remove card",
                "AuthorizationResponse", "SettleResponse", "Chip Card Removed", "Receipt DataSent Successfully");
            string auth = f.Reply("AuthorizationResponse");
            Assert.Contains("\"Status\":\"1\"", auth);
            Assert.Contains("\"CardEntryMethod\":\"Chip Read\"", auth);
            // Both the settlement and the receipt are recorded on the host under the
            // authorisation's Stin.
            f.Host.WaitFor("settled " + Stin(auth), 10);
            f.Host.WaitFor("Receipt: recorded for stin " + Stin(auth), 10);

            // A card that approves offline asks for no authorisation; its settlement goes to the host.
            Sale("7.00", "Chip Card Removed", Chip + " offline");
            AssertInOrder("Card Inserted", "SettleResponse", "Chip Card Removed");
            f.Host.WaitFor(" 7.00 ", 10);
            // With no AuthorizationResponse to read, the Stin comes from the host's own approved
            // line for 7.00.
            f.Host.WaitFor("Receipt: recorded for stin " + Regex.Match(f.Host.Output, @"approved (\S+) 7\.00 ").Groups[1].Value, 10);

            // A card that sends no issuer application data (9F10) is approved all the same.
            Sale("21.00", "Chip Card Removed", Chip + " noiad");
            Assert.Contains("\"Status\":\"1\"", f.Reply("AuthorizationResponse"));
        }

        [Fact]
        public void HostDeclinesOnBothPathsAndACardDeclineAfterApprovalIsReversed()
        {
            Sale("150.00", "Transaction Completed", Swipe, "button 59");
            // 150.00 is above the host's 100.00 limit, so the swipe is declined.
            Assert.Contains("\"Status\":\"0\",\"AuthResponseText\":\"Declined:", f.Reply("AuthorizationResponse"));

            Sale("150.00", "Chip Card Removed", Chip);
            Assert.Contains("\"Status\":\"0\"", f.Reply("AuthorizationResponse"));
            // A host decline sends no reversal. Only a card that declines after the host approved
            // gets one, as below.
            Assert.DoesNotContain(f.Pos.Seen, m => m.Contains("Reversal"));

            Sale("20.00", "Chip Card Removed", Chip + " decline");
            AssertInOrder("Do Not remove card", "Reversal Processing", "Reversal Completed", "AuthorizationResponse");
            // The reversal voids the host's 20.00 approval under the Stin in the reply.
            f.Host.WaitFor("Void: voided " + Stin(f.Reply("AuthorizationResponse")) + " 20.00", 10);
        }

        [Fact]
        public void SignatureCaptureSendsThePointsToThePosAndTheReceiptToTheHost()
        {
            Sale("12.00", "Transaction Completed", Swipe, "button 59");
            string sale = Stin(f.Reply("AuthorizationResponse"));
            // WaitFor skips host output written before this point, so the sale's receipt from the
            // card flow cannot satisfy the signature check.
            int from = f.Host.Output.Length;
            f.Pos.Seen.Clear();
            // Two strokes of x,y points, separated by '|'.
            f.Actions("sign 100,100 150,120 200,100 | 300,300 320,330");
            f.Request("{\"Request\":\"EnableSignatureCapture\"}", "Receipt DataSent Successfully");
            AssertInOrder("\"SignatureData\"", "\"SignaturePoints\",\"sigpoints\":[", "Receipt DataSent Successfully");
            // x 150 is the middle point of the first stroke.
            Assert.Contains("\"x\":150", f.Reply("SignaturePoints"));
            WaitFor(f.Host, from, "Receipt: recorded for stin " + sale);

            // A receipt that the host refuses without a Stin leaves the host free for the next request.
            f.Begin();
            f.Request(EnableCardReader("5.00"), "Insert, swipe or tap");
            // Cancelling leaves no Stin, so the receipt sent after this signature has none and the
            // host refuses it.
            f.Request("{\"Request\":\"TransCancel\"}", "CardRead");
            f.Actions("sign 10,10 20,20");
            f.Request("{\"Request\":\"EnableSignatureCapture\"}", "SignaturePoints");
            WaitFor(f.Host, from, "Receipt: refused: no stin");
            f.Begin();
            // A Force approved right after shows the refused receipt left nothing pending.
            Assert.Contains("\"Status\":\"1\"", f.Request(SendToHost("Force", "2.00", "\"authCode\":\"VOICE5\""), "AuthorizationResponse"));
        }

        [Fact]
        public void ManualModeChargesTheTotalOnTheCardAndSendsAmountAndFeeApart()
        {
            f.Begin();
            // In manual mode the POS sends ProcessTransaction with the amounts once CardData has
            // arrived.
            f.Request(EnableCardReader("10.00", "1"), "Insert, swipe or tap");
            f.Actions("chip 5413330089010012 2612 MC/CARD");
            f.Pos.ReceiveUntil("\"CardData\"");
            f.Request("{\"Request\":\"ProcessTransaction\",\"amount\":\"10.00\",\"ServiceFee\":\"0.50\",\"TotalAmount\":\"10.50\"}", "Receipt DataSent Successfully");
            f.Terminal.WaitFor("TPROMPTLINE1,Fee: $0.50", 5);
            // The terminal's message carries 1050, the 10.50 total without the point, while the
            // authorisation reports the 10.00 amount without the fee.
            f.Terminal.WaitFor("recv 13.1050", 5);
            string auth = f.Reply("AuthorizationResponse");
            Assert.Contains("\"Status\":\"1\"", auth);
            Assert.Contains("\"OriginalAuthAmount\":\"10.00\"", auth);

            // DisplayText authorises the amount with the card data last read from a chip.
            f.Request("{\"Request\":\"DisplayText\",\"amount\":\"3.21\"}", "Processing Transaction");
            // The host line shows the 3.21 amount with the chip card read before.
            f.Host.WaitFor(" 3.21 MC", 10);
        }

        [Fact]
        public void SendToHostRefundsVoidsAndForcesAgainstTheHostLedger()
        {
            Sale("30.00", "Transaction Completed", Swipe, "button 59");
            string sale = Stin(f.Reply("AuthorizationResponse"));
            // Cleared so the count of Processing Transaction below covers only the three
            // SendToHost requests.
            f.Pos.Seen.Clear();

            // A refund names the sale's Stin and gets a Stin of its own, while the void below
            // keeps the sale's Stin.
            string refund = f.Request(SendToHost("Refund", "5.00", "\"stin\":\"" + sale + "\""), "AuthorizationResponse");
            Assert.Contains("\"Status\":\"1\"", refund);
            f.Host.WaitFor("RETURN: approved " + Stin(refund) + " 5.00", 10);

            string voided = f.Request(SendToHost("Void", "30.00", "\"stin\":\"" + sale + "\""), "AuthorizationResponse");
            Assert.Contains("\"Status\":\"1\"", voided);
            Assert.Equal(sale, Stin(voided));
            f.Host.WaitFor("Void: voided " + sale, 10);

            // A Force brings its approval code in the request, and it comes back as ApprovalCode.
            string force = f.Request(SendToHost("Force", "9.00", "\"authCode\":\"VOICE1\""), "AuthorizationResponse");
            Assert.Contains("\"ApprovalCode\":\"VOICE1\"", force);
            f.Host.WaitFor("Force: approved " + Stin(force) + " 9.00", 10);
            Assert.Equal(3, f.Pos.Seen.Count(m => m.Contains("Processing Transaction")));

            // A request the server cannot read still ends its transaction, so the next one is served.
            Assert.Contains("bad json", f.Request("{\"Request\":\"SendToHost\",\"transactionType\":\"Force\",\"amount\":\"2.00\"}", "TransactionSent"));
            Assert.Contains("\"Status\":\"1\"", f.Request(SendToHost("Force", "2.00", "\"authCode\":\"VOICE3\""), "AuthorizationResponse"));
        }

        [Fact]
        public void AHostThatTimesOutOrDoesNotAnswerEndsTheTransaction()
        {
            // The host times out, then does not answer the void: the void fails and the transaction ends.
            Sale("66.60", "Transaction Completed", Swipe, "button 59");
            // The amount 66.60 is what leads to the timeout here. The void the service then tries
            // also fails, and the transaction still completes.
            AssertInOrder("Timed out in ButtonId59>>Processing Void Transaction", "Void Failed", "AuthorizationResponse", "Transaction Completed");
            // Status "3" is what the reply carries for this outcome.
            Assert.Contains("\"Status\":\"3\"", f.Reply("AuthorizationResponse"));

            f.Begin();
            // With the host stopped, the request ends in No Auth Response Received. finally starts
            // a new host whether or not that wait succeeds, so later tests find one.
            f.Host.Dispose();
            try
            {
                f.Request(SendToHost("Force", "3.00", "\"authCode\":\"VOICE4\""), "No Auth Response Received");
            }
            finally
            {
                f.Host = MonoProcess.Host(8080, 100.00m);
            }
            // The same request succeeds once the host is back, so the failed one did not leave its
            // transaction open.
            Assert.Contains("\"Status\":\"1\"", f.Request(SendToHost("Force", "3.00", "\"authCode\":\"VOICE4\""), "AuthorizationResponse"));
        }

        [Fact]
        public void TransCancelResetsTheTerminalUnlessTheHostLegIsOpenAndBadRequestsGetErrorReplies()
        {
            f.Begin();
            int from = f.Terminal.Output.Length;
            // 2002 is the code expected when a cancel is allowed, and 2001 below when it is
            // refused. The terminal output must then show the message it receives after an allowed
            // cancel.
            Assert.Contains("\"ResponseCode\":\"2002\"", f.Request("{\"Request\":\"TransCancel\"}", "CardRead"));
            WaitFor(f.Terminal, from, "recv 24.OFFLINE.K3Z");

            // A transaction owns the terminal until it is cancelled or completed.
            f.Request(EnableCardReader("5.00"), "Insert, swipe or tap");
            // A second EnableCardReader while the first is still open is refused.
            Assert.Contains("New transaction cannot be started", f.Request(EnableCardReader("5.00"), "TransactionSent"));
            Assert.Contains("\"ResponseCode\":\"2002\"", f.Request("{\"Request\":\"TransCancel\"}", "CardRead"));
            f.Request(EnableCardReader("5.00"), "Insert, swipe or tap");
            // Begin's TransCompleteFlag also ends the open transaction, so the reader can be
            // enabled again.
            f.Begin();
            f.Request(EnableCardReader("5.00"), "Insert, swipe or tap");

            // After a host leg the POS completes the transaction before it may cancel.
            f.Begin();
            f.Request(SendToHost("Force", "1.00", "\"authCode\":\"VOICE2\""), "AuthorizationResponse");
            // After a host reply the cancel is refused with 2001, and the transaction stays open
            // until Begin completes it.
            Assert.Contains("\"ResponseCode\":\"2001\"", f.Request("{\"Request\":\"TransCancel\"}", "CardRead"));
            f.Begin();
            Assert.Contains("\"ResponseCode\":\"2002\"", f.Request("{\"Request\":\"TransCancel\"}", "CardRead"));

            // A non-numeric amount and a request name the service does not serve get different
            // error texts.
            Assert.Contains("Not a Valid Message from Pos or bad json", f.Request("{\"Request\":\"DisplayText\",\"amount\":\"twelve\"}", "TransactionSent"));
            Assert.Contains("\"Message\":\"Not a Valid Message from Pos\"", f.Request("{\"Request\":\"Refund\"}", "TransactionSent"));
        }

        [Fact]
        public void ReceiptsTheHostMissesAreStoredInTheAppFolderAndResentByTheTimer()
        {
            Sale("12.00", "Transaction Completed", Swipe, "button 59");
            // The path is built before the host stops, from the sale's Stin, in the name format
            // the service uses for its stored receipt.
            string stored = Path.Combine(f.UnsentFolder, "UnSentReceipt-" + Stin(f.Reply("AuthorizationResponse")) + "-0.txt");
            f.Host.Dispose();
            try
            {
                f.Actions("sign 10,10 20,20");
                // With no host the receipt goes to the folder, and the pause gives the service
                // time to write the file.
                f.Request("{\"Request\":\"EnableSignatureCapture\"}", "No Receipt Response Received");
                Thread.Sleep(1000);
                Assert.Contains("\"transactionType\":\"Receipt\"", File.ReadAllText(stored));
            }
            finally
            {
                f.Host = MonoProcess.Host(8080, 100.00m);
            }
            // The wait allows up to 70 because a timer resends the stored receipt, not the request
            // itself. After that the file must be gone within about five seconds.
            f.Host.WaitFor("Receipt: recorded for stin " + Stin(f.Reply("AuthorizationResponse")), 70);
            for (int i = 0; i < 50 && File.Exists(stored); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(stored));
        }
    }
}
