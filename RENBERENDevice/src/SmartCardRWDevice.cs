/*
 * Base for smart card drivers: constructing any subclass loads log4net XML configuration and logs
 * once, and subclasses supply Initialize and ProcessEMV.
 */
using log4net;
using System.Collections.Generic;

namespace RENBEREN.Device
{
    public abstract class SmartCardRWDevice
    {
        public SmartCardRWDevice()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }
        private static readonly ILog Log = LogManager.GetLogger(typeof(SmartCardRWDevice));

        public abstract void Initialize();

        public abstract void ProcessEMV(Dictionary<string, string> data);
    }
}
