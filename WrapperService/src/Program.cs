/*
 * Starts the program: log4net is configured from the application configuration, then the code
 * either hands WrapperService to the Windows service control manager or, when run interactively,
 * starts a PosClientProxy directly on the main thread. WriteToLog is a separate logger that
 * appends plain lines to a per-day text file without going through log4net.
 */
using System;
using System.ServiceProcess;
using SdkWsWrapper.pos;
using log4net;
using System.IO;

namespace WrapperService
{
    static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Must run before the first Log call; until then the log4net appenders are not
            // configured.
            log4net.Config.XmlConfigurator.Configure();

            Log.Info("Entering Main program...");

            var servicesToRun = new ServiceBase[] 
            { 
                new WrapperService() 
            };

            // True when started from a console or debugger; this path skips the service's internet
            // check, wake timer and power handling.
            if (Environment.UserInteractive)
            {
                var posClientProxy = new PosClientProxy();
                posClientProxy.Start();
            }
            else
            {
                Log.Info("WsWrapper running as windows service");
                // Blocks until the service stops, so the following line logs on shutdown.
                ServiceBase.Run(servicesToRun);
                Log.Info("WsWrapper exiting as windows service");
            }
        }

        public static void WriteToLog(string strLog)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists; the file name
                // starts with the date as yyyyMMdd, so each day gets a new file.
                Directory.CreateDirectory(@"C:\@files\WsWrapperLog\");
                using (var sw = new StreamWriter(@"C:\@files\WsWrapperLog\" + DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                {
                    sw.WriteLine(strLog);
                }
            }
            catch (Exception ex)
            {
                // The second attempt writes the first failure's message to the same file, and any
                // error here is swallowed so the method never throws.
                try
                {
                    using (var sw = new StreamWriter(@"C:\@files\WsWrapperLog\" + DateTime.Now.ToString("yyyyMMdd") + "WSWrapperLog.txt", true))
                    {
                        sw.WriteLine("Exception: " + ex.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
