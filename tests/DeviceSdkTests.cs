using System.Collections.Generic;
using RENBEREN;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device SDK's own calls through DeviceManager, in SIM mode (TestSettings).
    /// </summary>
    public class DeviceSdkTests
    {
        public DeviceSdkTests()
        {
            TestSettings.Apply();
        }

        [Fact]
        public void StartUpDetectsTheSimulatorTerminal()
        {
            DeviceManager.Instance.StartUp();
            Dictionary<string, string> status = null;
            for (int i = 0; i < 100 && (status == null || status["Online"] != "true"); i++)
            {
                System.Threading.Thread.Sleep(100);
                status = DeviceManager.Instance.TerminalStatus();
            }
            Assert.Equal("true", status["Online"]);
            Assert.Equal("iSC250", status["TERM"]);
            Assert.Equal("1404", status["APP_VER"]);
        }
    }
}
