/*
 * Configures log4net from the application's XML configuration on construction and otherwise only
 * writes enter and exit log lines.
 */
using System;
using SdkRemote.remote;

namespace SdkRemote.remote.rest
{
    public class ReSTClient
    {
        public ReSTClient(String str)
        {
            // To configure XmlConfigurator
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("Exit");
        }
        public virtual void Initialize()
        {
            Log.Info("Enter.Exit");
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ReSTClient));
    }
}
