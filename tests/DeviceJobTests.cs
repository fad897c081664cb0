using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using RENBEREN;
using RENBEREN.Device.Events;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every class marked [Collection("Device SDK")] gets the same DeviceSdk instance, which is
    /// created before the first of them and disposed after the last.
    /// </summary>
    [CollectionDefinition("Device SDK")]
    public class DeviceSdkCollection : ICollectionFixture<DeviceSdk>
    {
    }

    /// <summary>
    /// The device SDK of this test process as a caller uses it: DeviceManager started once (SIM,
    /// TestSettings) with the terminal stand-in connected, the customer's actions written to the
    /// stand-in's actions file, the answers taken from the SDK's events. The SIM listener serves
    /// one client for the process, so every test of the collection shares it; ShutDown is last.
    /// </summary>
    public sealed class DeviceSdk : DeviceEventListener, IDisposable
    {
        /// <summary>
        /// Act overwrites this file for each test, and Dispose deletes it.
        /// </summary>
        private readonly string actionsFile = Path.GetTempFileName();
        /// <summary>
        /// Guarded by a lock on the list itself, which is also the monitor that Next waits on and
        /// DeviceEventOccurred pulses.
        /// </summary>
        private readonly List<DeviceEventArgs> events = new List<DeviceEventArgs>();
        public readonly MonoProcess Terminal;

        public DeviceSdk()
        {
            TestSettings.Apply();
            Terminal = new MonoProcess("mono", "TerminalStandIn.exe " + TestSettings.SimPort + " " + actionsFile);
            try
            {
                // Subscribing before StartUp lets events raised during start-up reach the list.
                DeviceManager.Instance.SubscribeToEvent(this);
                DeviceManager.Instance.StartUp();
                Terminal.WaitFor("ws connected", 30);
                for (int i = 0; i < 300 && DeviceManager.Instance.TerminalStatus()["Online"] != "true"; i++)
                    Thread.Sleep(100);
            }
            catch
            {
                Terminal.Dispose();
                throw;
            }
        }

        public void DeviceEventOccurred(object sender, DeviceEventArgs e)
        {
            lock (events)
            {
                events.Add(e);
                // Wakes any Next blocked in Monitor.Wait so that it searches the list again.
                Monitor.PulseAll(events);
            }
        }

        /// <summary>
        /// What the customer does next; earlier events are forgotten.
        /// </summary>
        public void Act(string actions)
        {
            // Clearing before the file is written keeps an event from an earlier test from
            // satisfying this test's Next.
            lock (events)
                events.Clear();
            File.WriteAllText(actionsFile, actions + "\n");
        }

        /// <summary>
        /// DeviceManager.Request with the action name as Request, its RequestType and key/value pairs.
        /// </summary>
        public void Request(string request, string requestType, params string[] pairs)
        {
            Dictionary<string, string> data = new Dictionary<string, string> { { "Request", request }, { "RequestType", requestType } };
            // Pairs are taken two at a time, and an odd trailing key is ignored. For example,
            // ("Readers", "M") sets data["Readers"] = "M". A key that repeats Request or
            // RequestType overwrites it.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                data[pairs[i]] = pairs[i + 1];
            DeviceManager.Instance.Request(request, data);
        }

        /// <summary>
        /// The next event of this source (and EMV sub type), and events before it are dropped.
        /// </summary>
        public DeviceEventArgs Next(int eventType, int source, string subType = null)
        {
            // One 30 s deadline covers the whole wait, however many times the thread wakes.
            DateTime end = DateTime.Now.AddSeconds(30);
            lock (events)
            {
                while (true)
                {
                    int i = events.FindIndex(e => e.EventType == eventType && e.EventSource == source
                        && (subType == null || (e.Data.ContainsKey("DataSubType") && e.Data["DataSubType"] == subType)));
                    if (i >= 0)
                    {
                        DeviceEventArgs found = events[i];
                        // Drops the found event and everything before it. Events that arrived
                        // after it stay for the next call.
                        events.RemoveRange(0, i + 1);
                        return found;
                    }
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    Assert.True(left > 0, "no event " + eventType + "/" + source + "/" + subType + "; terminal:\n" + Terminal.Output);
                    Monitor.Wait(events, left);
                }
            }
        }

        /// <summary>
        /// ShutDown closes the implementation and ends its worker: once it has, a request reaches no
        /// terminal.
        /// </summary>
        public void Dispose()
        {
            DeviceManager.Instance.ShutDown();
            Thread.Sleep(1000);
            int received = Terminal.Output.Split('\n').Count(l => l.Contains(" recv "));
            Request("EnableCardReaders", "MSR", "Readers", "M");
            Thread.Sleep(2000);
            string output = Terminal.Output;
            // The output is captured before the process is disposed. The assertion comes last, so
            // the process and the file are cleaned up even when it fails.
            Terminal.Dispose();
            File.Delete(actionsFile);
            Assert.Equal(received, output.Split('\n').Count(l => l.Contains(" recv ")));
        }
    }

    /// <summary>
    /// The device SDK's jobs through DeviceManager with the terminal stand-in acting the customer.
    /// </summary>
    [Collection("Device SDK")]
    public class DeviceJobTests
    {
        private readonly DeviceSdk sdk;

        public DeviceJobTests(DeviceSdk sdk)
        {
            this.sdk = sdk;
        }

        /// <summary>
        /// Writes one card action, enables the readers and returns the data of the first event of
        /// type 1 from source 1, which must have DataType 35.
        /// </summary>
        private Dictionary<string, string> Read(string action)
        {
            sdk.Act(action);
            sdk.Request("EnableCardReaders", "MSR", "Readers", "MSC", "Prompt", "Swipe, tap or insert");
            DeviceEventArgs e = sdk.Next(1, 1);
            Assert.Equal(35, e.DataType);
            return e.Data;
        }

        [Fact]
        public void CardReadersReportSwipeTapKeyedAndChip()
        {
            Dictionary<string, string> swipe = Read("swipe 4761739001010010 TEST/CARD_01 2512");
            Assert.Equal("77", swipe["Source"]);
            Assert.Equal("4761739001010010", swipe["pan"]);
            Assert.Equal("2512", swipe["expDate"]);
            Assert.Equal("101", swipe["serviceCode"]);
            Assert.StartsWith("%B4761739001010010^TEST/CARD 01^2512101", swipe["track1data"]);
            Assert.StartsWith(";4761739001010010=2512101", swipe["track2data"]);
            Assert.EndsWith("?", swipe["track2data"]);
            Assert.Equal("TEST", swipe["lastName"]);
            Assert.Equal("CARD 01", swipe["firstName"]);

            Dictionary<string, string> tap = Read("tap 5413330089010434 2612");
            Assert.Equal("67", tap["Source"]);
            Assert.Equal("5413330089010434", tap["pan"]);
            Assert.Equal("201", tap["serviceCode"]);

            Dictionary<string, string> keyed = Read("keyed 6011000990139424 2711");
            Assert.Equal("72", keyed["Source"]);
            Assert.Equal("6011000990139424", keyed["pan"]);
            Assert.Equal("2711", keyed["expDate"]);

            Dictionary<string, string> chip = Read("chip 4761739001010010 2512");
            Assert.Equal("83", chip["Source"]);
            // A chip insert reports only the source: the card data arrives later, in the EMV
            // exchange.
            Assert.False(chip.ContainsKey("pan"));
        }

        [Fact]
        public void EmvRequestsRunTheChipExchange()
        {
            Assert.Equal("83", Read("chip 4761739001010010 2512 TEST/CARD debit")["Source"]);

            sdk.Request("InitiateEMV", "EMV", "amount", "12.50", "transactionType", "SALE", "Req", "EMV");
            Dictionary<string, string> aid = sdk.Next(1, 2, "7").Data;
            Assert.Equal("A0000000980840", aid["USDBTAID"]);
            Assert.Equal("1", aid["USDBTAIDFlag"]);

            sdk.Request("ConfigEMV", "EMV", "USDBTAID", aid["USDBTAID"], "CVMBypass", "False", "Req", "EMV");
            Dictionary<string, string> card = sdk.Next(1, 2, "2").Data;
            Assert.StartsWith("4761739001010010D2512201", card["trackData"]);
            Assert.Equal("TEST/CARD", card["CardHolderName"]);
            Assert.Equal("iSC250", card["emvReader"]);
            Assert.Contains("\"tag\":\"5A\"", card["tagsList"]);
            Assert.DoesNotContain("\"tag\":\"9001\"", card["tagsList"]);

            sdk.Request("RequestEMV", "EMV", "amount", "12.50", "transactionType", "SALE", "transactionSuperType", "Credit");
            Dictionary<string, string> auth = sdk.Next(1, 2, "3").Data;
            Assert.Equal("2", auth["cardVerification"]);
            Assert.Equal("000000001250", (string)JArray.Parse(auth["tagsList"]).Single(t => (string)t["tag"] == "9F02")["value"]);

            sdk.Request("ConfirmEMV", "EMV", "8A", "00");
            Dictionary<string, string> decision = sdk.Next(1, 2, "5").Data;
            Assert.Equal("A", decision["confirmationResponseCode"]);
            Assert.Equal("APPROVED", decision["outcome"]);
            // The SDK takes the terminal offline after 33.05; the card is then removed.
            Assert.Equal("990", sdk.Next(2, 2).Data["errorResponseCode"]);

            sdk.Request("ResetEMV", "EMV", "amount", "12.50");
            // Waits for 33.11 and then checks that 33.10 was also received.
            sdk.Terminal.WaitFor("recv 33.11.0000", 20);
            Assert.Contains("recv 33.10.0000", sdk.Terminal.Output);
        }

        [Fact]
        public void PinEntryReportsTheEncryptedPinAndKsn()
        {
            sdk.Act("pin 1234567890ABCDEF FFFF9876543210E00001");
            sdk.Request("EnablePINEntry", "PINPad");
            DeviceEventArgs e = sdk.Next(1, 3);
            Assert.Equal(49, e.DataType);
            Assert.Equal("1234567890ABCDEF", e.Data["encryptedPIN"]);
            Assert.Equal("FFFF9876543210E00001", e.Data["pinKSN"]);
        }

        [Fact]
        public void SignatureCaptureReportsThePoints()
        {
            // "|" lifts the pen, so the points make two strokes.
            sdk.Act("sign 100,200 150,260 420,230 | 600,500 605,498");
            sdk.Request("EnableSignatureCapture", "SignatureCapture", "File", "SIGN.K3Z", "Prompt", "Sign and press OK");
            DeviceEventArgs e = sdk.Next(1, 4);
            Assert.Equal(41, e.DataType);
            // Y is mirrored within the signature's range (200..500); (-1,-1) lifts the pen.
            string points = string.Join(" ", JObject.Parse(e.Data["SignatureData"])["sigpoints"].Select(p => p["x"] + "," + p["y"]));
            Assert.Equal("-1,-1 100,500 150,440 420,470 -1,-1 600,200 605,202 -1,-1", points);
        }

        [Fact]
        public void DisplayFormReportsTheButton()
        {
            sdk.Act("button 59");
            sdk.Request("DisplayForm", "Display", "File", "AMTV.K3Z", "ElementType", "T", "TextElementId", "PROMPTLINE1", "Prompt", "$12.50 Amount Okay");
            DeviceEventArgs e = sdk.Next(1, 5);
            Assert.Equal(36, e.DataType);
            Assert.Equal("59", e.Data["ButtonId"]);
            Assert.Equal("iSC250", e.Data["TerminalName"]);
            Assert.Equal("0ISC250-31P2592A", e.Data["TerminalSN"]);
            Assert.Contains("recv 24.AMTV.K3Z<FS>TPROMPTLINE1,$12.50 Amount Okay", sdk.Terminal.Output);
        }

        [Fact]
        public void RequestsMadeBackToBackAreAllCarriedOut()
        {
            sdk.Act("button 59\npin 1234567890ABCDEF FFFF9876543210E00001");
            sdk.Request("DisplayForm", "Display", "File", "AMTV.K3Z", "ElementType", "T", "TextElementId", "PROMPTLINE1", "Prompt", "$8.00 Amount Okay");
            sdk.Request("EnablePINEntry", "PINPad");
            Assert.Equal("59", sdk.Next(1, 5).Data["ButtonId"]);
            Assert.Equal("1234567890ABCDEF", sdk.Next(1, 3).Data["encryptedPIN"]);
        }

        [Fact]
        public void ACommandTheTerminalLeavesUnansweredDoesNotHoldUpLaterRequests()
        {
            sdk.Act("silent 24\npin 1234567890ABCDEF FFFF9876543210E00001");
            sdk.Request("DisplayForm", "Display", "File", "IDLE.K3Z");
            sdk.Terminal.WaitFor("recv 24.IDLE.K3Z", 20);
            sdk.Request("EnablePINEntry", "PINPad");
            Assert.Equal("1234567890ABCDEF", sdk.Next(1, 3).Data["encryptedPIN"]);
        }
    }

    /// <summary>
    /// ConnectionType TCP, which needs a process of its own (DeviceManager is a singleton): a copy
    /// of the service with its config pointed at free ports, the terminal stand-in serving raw
    /// frames, and a POS asking GetStatus. The USB listener (UsbDetect) runs in the same copy,
    /// since a re-detect after an insert needs a connection that can be made again.
    /// </summary>
    public class DeviceJobOverTcpTests
    {
        private static int FreePort()
        {
            // Port 0 asks the OS for any free port, and the listener is stopped at once to release
            // it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void UsbMessage(int port, string message)
        {
            using (TcpClient client = new TcpClient())
            {
                client.ReceiveTimeout = 30000;
                // Connects to the first address of the local host name, which the service's USB
                // listener is expected to accept.
                client.Connect(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0], port);
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(message);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Shutting down the send side marks the end of the message. The one-byte read then
                // blocks, for up to 30 s, until the service answers or closes.
                client.Client.Shutdown(SocketShutdown.Send);
                client.GetStream().Read(new byte[1], 0, 1);
            }
        }

        private static void Cancel(PosClient pos, MonoProcess terminal, int displayForms)
        {
            pos.Send("{\"Request\":\"TransCancel\"}");
            pos.ReceiveUntil("Operation Cancelled");
            DateTime end = DateTime.Now.AddSeconds(20);
            // Waits, for up to 20 s, until at least displayForms form commands have arrived over
            // TCP.
            while (terminal.Output.Split('\n').Count(l => l.Contains("tcp recv 24.")) < displayForms)
            {
                Assert.True(DateTime.Now < end, "no display form over TCP:\n" + terminal.Output);
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void TerminalOverTcpIsDetectedAndUsbRemoveAndInsertTakeItOffAndOnline()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wrapper-tcp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Every file is copied so that the config can be edited without touching the
                // shared build output.
                foreach (string file in Directory.GetFiles(MonoProcess.Dir))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                int ws = FreePort(), host = FreePort(), tcp = FreePort(), sim = FreePort(), usb = FreePort();
                string config = Path.Combine(dir, "WrapperService.exe.config");
                // Plain text replacement: each known default port becomes a free one, SIM becomes
                // TCP, and every >False< value becomes >True<.
                File.WriteAllText(config, File.ReadAllText(config).Replace("9999", ws.ToString()).Replace("8080", host.ToString())
                    .Replace(">SIM<", ">TCP<").Replace("12000", tcp.ToString()).Replace("9989", sim.ToString())
                    .Replace(">False<", ">True<").Replace("11000", usb.ToString()));
                string actions = Path.Combine(dir, "actions.txt"), lockFile = Path.Combine(dir, "wrapper.lock");
                File.WriteAllText(actions, "");
                using (MonoProcess.Host(host, 100.00m))
                using (MonoProcess terminal = new MonoProcess("mono", "TerminalStandIn.exe " + sim + " " + actions + " " + tcp))
                using (MonoProcess service = new MonoProcess("mono-service", "--no-daemon -l:" + lockFile + " -d:" + dir + " " + Path.Combine(dir, "WrapperService.exe")))
                {
                    MonoProcess.WaitForPort(ws, 60);
                    using (PosClient pos = new PosClient(ws))
                    {
                        // The POS reads the status until it shows the terminal online, which takes
                        // the start-up over TCP.
                        string status = pos.WaitForStatus("\"Online\":\"true\"", 10);
                        Assert.Contains("\"terminalType\":\"iSC250\"", status);
                        // The start-up commands went over TCP and were answered there, and so does a
                        // display form (TransCancel shows the idle form and makes the service listen
                        // to device events).
                        Assert.Contains("tcp recv 29.00000810", terminal.Output);
                        Assert.Contains("tcp recv 60.9", terminal.Output);
                        Cancel(pos, terminal, 1);

                        // A client that closes without a message, or resets its connection, ends
                        // only that connection.
                        foreach (bool reset in new[] { false, true })
                            using (TcpClient client = new TcpClient())
                            {
                                client.Connect(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0], usb);
                                // Linger on with a zero timeout makes Close reset the connection,
                                // and off closes it normally.
                                client.Client.LingerState = new LingerOption(reset, 0);
                                client.Client.Close();
                            }
                        UsbMessage(usb, "ISC250_USBREMOVED");
                        pos.WaitForStatus("\"Online\":\"false\"", 20);

                        // The insert path waits 40 s for the terminal's USB start, then detects it
                        // again over a new connection and gives the capabilities back.
                        UsbMessage(usb, "ISC250_USBINSERTED");
                        // The 70 s wait leaves room for the 40 s the insert path waits.
                        pos.WaitForStatus("\"Online\":\"true\"", 70);
                        // Exactly two TCP connections: the first one, and the new one made after
                        // the insert.
                        Assert.Equal(2, terminal.Output.Split('\n').Count(l => l.Contains("tcp client connected")));
                        Cancel(pos, terminal, 2);
                    }
                    // The USB listener's thread does not keep the service alive.
                    ServiceTests.StopService(service, lockFile);
                }
            }
            finally
            {
                // Runs in finally so that the copy is removed even when the test fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
