/*
 * Abstract base for MSR devices. The constructor loads log4net configuration, Open and Close only
 * log unless overridden, and subclasses supply Initialize and Enable.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;

namespace RENBEREN.Device
{
	public abstract class MSRDevice
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(MSRDevice));

		public MSRDevice ()
		{
			XmlConfigurator.Configure();
			Log.Info ("Enter.Exit");
		}
		public abstract void Initialize();

		public virtual void Open()
		{
			Log.Info("Enter.Exit");
		}

		public virtual void Close()
		{
			Log.Info("Enter.Exit");
		}

		public abstract void Enable(Dictionary<String,String> data);
	}
}
