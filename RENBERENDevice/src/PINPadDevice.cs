/*
 * Base for PIN pad drivers: constructing any subclass loads log4net XML configuration and logs
 * once, and subclasses supply Initialize and EnablePINEntry.
 */
using log4net;
using System.Collections.Generic;

namespace RENBEREN.Device
{
    public abstract class PINPadDevice
    {
        public PINPadDevice()
        {
            // Runs on every construction, so the configuration is reloaded for each device
            // created.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(PINPadDevice));

        public abstract void Initialize();

        public abstract void EnablePINEntry(Dictionary<string, string> data);
    }
}
