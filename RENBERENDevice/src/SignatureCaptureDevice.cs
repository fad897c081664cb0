/*
 * Base for signature capture drivers: construction loads log4net XML configuration and logs, Open
 * and Close are overridable hooks that only log by default, and subclasses must supply Initialize
 * and BeginCapture.
 */
using log4net;
using System.Collections.Generic;

namespace RENBEREN.Device
{
    public abstract class SignatureCaptureDevice
    {
        public SignatureCaptureDevice()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }
        private static readonly ILog Log = LogManager.GetLogger(typeof(SignatureCaptureDevice));

        /// <summary>
        /// An override that does not call base loses only this log entry.
        /// </summary>
        public virtual void Open()
        {
            Log.Info("Enter.Exit");
        }

        public virtual void Close()
        {
            Log.Info("Enter.Exit");
        }

        public abstract void Initialize();

        public abstract void BeginCapture(Dictionary<string, string> data);
    }
}
