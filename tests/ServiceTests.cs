using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service as its users start it: mono-service runs OnStart, `kill` of its lock file's pid
    /// runs OnStop. Settings from WrapperService/App.config (WrapperService.exe.config).
    /// </summary>
    public class ServiceTests
    {
        internal static MonoProcess StartService(string lockFile)
        {
            // mono-service ends at once when a lock file of an earlier run is left.
            File.Delete(lockFile);
            MonoProcess service = new MonoProcess("mono-service", "--no-daemon -l:" + lockFile + " WrapperService.exe");
            MonoProcess.WaitForPort(9999, 60);
            return service;
        }

        internal static void StopService(MonoProcess service, string lockFile)
        {
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(service.WaitForExit(30), "the service did not end:\n" + service.Output);
        }

        [Fact]
        public void StartsListensForWssAndStops()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "wrapper-test.lock");
            using (MonoProcess.Host(8080, 100.00m))
            using (MonoProcess service = StartService(lockFile))
            {
                MonoProcess.WaitForPort(9989, 30);
                using (PosClient pos = new PosClient(9999))
                {
                    Assert.Contains("Upgrade: websocket", pos.Handshake);
                    pos.SendFrame(8, new byte[] { 0x03, 0xE8 });
                    pos.ReceiveUntil("Closing WebSocket connection");
                }
                // The server accepts again: a connection that has not sent its TLS hello yet, held open while it stops.
                using (new TcpClient("127.0.0.1", 9999))
                    StopService(service, lockFile);
                Assert.Contains("Service stopped", service.Output);
                Assert.DoesNotContain("Unhandled Exception", service.Output, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
