using System.Collections.Generic;
using SdkRemote.remote.rest;
using Xunit;

namespace Tests
{
    /// <summary>
    /// RemoteClient against the running payment-host stand-in.
    /// </summary>
    public class HostTests
    {
        public HostTests()
        {
            TestSettings.Apply();
        }

        private static string Sale(string amount)
        {
            return "{\"header\":{\"companyId\":\"000001\",\"transactionType\":\"SALE\",\"transactionSuperType\":\"Credit\"}," +
                "\"transactionData\":{\"amount\":\"" + amount + "\",\"stin\":\"\",\"trackData\":\";4761739001010010=25121011143804400000?\"}}";
        }

        [Fact]
        public void SendRequestGetsAnApprovalThenADeclineAboveTheLimit()
        {
            using (MonoProcess.Host(TestSettings.HostPort, 100.00m))
            {
                Dictionary<string, string> approved = RemoteClient.SendRequest(Sale("000000012.50"));
                Assert.Equal("1", approved["Status"]);
                Assert.Equal("00", approved["8A"]);
                Assert.Equal("12.50", approved["OriginalAuthAmount"]);
                Assert.False(string.IsNullOrEmpty(approved["ApprovalCode"]));
                Assert.Equal("[]", approved["AdditionalData"]);

                Dictionary<string, string> declined = RemoteClient.SendRequest(Sale("000000150.00"));
                Assert.Equal("0", declined["Status"]);
                Assert.Equal("05", declined["8A"]);
                Assert.NotEqual(approved["Stin"], declined["Stin"]);
            }
        }

        [Fact]
        public void NoHostMeansNoAnswer()
        {
            Assert.Null(RemoteClient.SendRequest(Sale("000000012.50")));
        }
    }
}
