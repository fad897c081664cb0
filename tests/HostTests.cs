/*
 * Sends RemoteClient requests to a host process that each test starts on TestSettings.HostPort and
 * stops when its using block ends. Those hosts take 100.00 as the amount above which a sale is
 * declined. Sale builds the request body, and the Stin from its reply feeds the return request.
 * The other tests call Utils' request builders and the JSON-to-dictionary parser directly, or
 * capture log4net's root logger output around one request. The last test starts no host at all.
 */
using System.Collections.Generic;
using System.Linq;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using RENBEREN;
using RENBEREN.Device.Events;
using SdkRemote.remote.rest;
using SdkWsWrapper.pos.util;
using SdkWsWrapper.pos.ws;
using Xunit;

namespace Tests
{
    /// <summary>
    /// RemoteClient, and host requests built by Utils, against the running payment-host stand-in.
    /// </summary>
    public class HostTests
    {
        public HostTests()
        {
            // xUnit builds a new instance for each test, so the settings are applied before every
            // one.
            TestSettings.Apply();
        }

        /// <summary>
        /// The amount goes in as a zero-padded string with the cents after the point, such as
        /// "000000012.50", and the stin is empty. Each reply comes back with its own Stin.
        /// </summary>
        private static string Sale(string amount)
        {
            return "{\"header\":{\"companyId\":\"000001\",\"transactionType\":\"SALE\",\"transactionSuperType\":\"Credit\"}," +
                "\"transactionData\":{\"amount\":\"" + amount + "\",\"stin\":\"\",\"trackData\":\";4761739001010010=25121011143804400000?\"}}";
        }

        [Fact]
        public void SendRequestGetsAnApprovalThenADeclineAboveTheLimit()
        {
            // With a limit of 100.00, 12.50 is approved with 8A "00" and 150.00 is declined with
            // "05".
            using (MonoProcess.Host(TestSettings.HostPort, 100.00m))
            {
                // Status is "1" for an approval and "0" for a decline, while 8A carries the host's
                // response code.
                Dictionary<string, string> approved = RemoteClient.SendRequest(Sale("000000012.50"));
                Assert.Equal("1", approved["Status"]);
                Assert.Equal("00", approved["8A"]);
                // OriginalAuthAmount drops the leading zeros of 000000012.50.
                Assert.Equal("12.50", approved["OriginalAuthAmount"]);
                Assert.False(string.IsNullOrEmpty(approved["ApprovalCode"]));
                Assert.Equal("[]", approved["AdditionalData"]);

                Dictionary<string, string> declined = RemoteClient.SendRequest(Sale("000000150.00"));
                Assert.Equal("0", declined["Status"]);
                Assert.Equal("05", declined["8A"]);
                // A declined request still gets a Stin of its own.
                Assert.NotEqual(approved["Stin"], declined["Stin"]);
            }
        }

        [Fact]
        public void TheReturnBuilderReturnsPartOfTheSaleWhoseStinItIsGiven()
        {
            using (MonoProcess.Host(TestSettings.HostPort, 100.00m))
            {
                // The return of 5.00 names this sale's Stin and is approved against the 12.50
                // sale.
                string stin = RemoteClient.SendRequest(Sale("000000012.50"))["Stin"];
                Dictionary<string, string> returned = RemoteClient.SendRequest(Utils.CreateReturnAuthReq("000000005.00", stin));
                Assert.Equal("1", returned["Status"]);
                Assert.Equal("5.00", returned["OriginalAuthAmount"]);
            }
        }

        [Fact]
        public void AManualModeChipAuthorisationWithoutAFeeAsksForTheWholeAmount()
        {
            // The card event carries an empty tag list, so only the amount and the mode shape the
            // request.
            var card = new DeviceEventArgs(DeviceConst.EVENT_TYPE_DATA, DeviceConst.DEVICE_SCRW, DeviceConst.EMV_AUTHREQ, new Dictionary<string, string> { { "tagsList", "[]" } });
            // strManualMode is a static on the server class, so the finally block puts "0" back
            // for tests that run later in this process.
            PosSdkWebSocketServer.strManualMode = "1";
            try
            {
                // 10.00 becomes the zero-padded 000000010.00 in manual mode. A serviceCharge key
                // with an empty value gives the same amount as no key at all.
                Assert.Contains("\"amount\":\"000000010.00\"", Utils.CreateEMVAuthRequestJson(3, new Dictionary<string, string> { { "amount", "10.00" } }, card));
                Assert.Contains("\"amount\":\"000000010.00\"", Utils.CreateEMVAuthRequestJson(3, new Dictionary<string, string> { { "amount", "10.00" }, { "serviceCharge", "" } }, card));
            }
            finally
            {
                PosSdkWebSocketServer.strManualMode = "0";
            }
        }

        [Fact]
        public void TheDebugLogOfAReplyHoldsNoCertificatePassword()
        {
            // The root logger is shared by the whole process, so finally restores its level and
            // removes the added appender.
            Hierarchy log = (Hierarchy)log4net.LogManager.GetRepository();
            MemoryAppender memory = new MemoryAppender();
            Level level = log.Root.Level;
            log.Root.AddAppender(memory);
            log.Root.Level = Level.Debug;
            // Marks the repository configured so that events reach the appender added above.
            log.Configured = true;
            try
            {
                using (MonoProcess.Host(TestSettings.HostPort, 100.00m))
                    Assert.Equal("changeit", RemoteClient.SendRequest("{\"header\":{\"transactionType\":\"CertInfo\"},\"transactionData\":{}}")["certpasspwd"]);
                string logged = string.Join("\n", memory.GetEvents().Select(e => e.RenderedMessage));
                Assert.Contains("\"certpasspwd\":\"****\"", logged);
                Assert.DoesNotContain("changeit", logged);
            }
            finally
            {
                log.Root.RemoveAppender(memory);
                log.Root.Level = level;
            }
        }

        [Fact]
        public void AReplyWithTwoIssuerScriptsOfOneTemplateIsStillParsed()
        {
            // The two 71 entries in one list do not make the parse fail. The first value is kept,
            // and its length goes under 71L.
            Dictionary<string, string> reply = RemoteClient.JsonAuthToDictionary("{\"Status\":\"1\",\"emvTags\":{\"emvtags\":[" +
                "{\"tag\":\"71\",\"length\":\"3\",\"value\":\"9F1800\"},{\"tag\":\"71\",\"length\":\"4\",\"value\":\"86020000\"}]}}");
            Assert.Equal("1", reply["Status"]);
            Assert.Equal("9F1800", reply["71"]);
            Assert.Equal("3", reply["71L"]);
        }

        [Fact]
        public void NoHostMeansNoAnswer()
        {
            // No host runs here, so the request cannot connect and SendRequest gives null rather
            // than throwing.
            Assert.Null(RemoteClient.SendRequest(Sale("000000012.50")));
        }
    }
}
