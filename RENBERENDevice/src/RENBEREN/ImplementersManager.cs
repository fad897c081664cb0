/*
 * Loads device implementations by type name and keeps the set that DeviceManager works with. The
 * constructor starts a named background thread that builds the Telium implementation, links it to
 * the DeviceManager, initializes it and subscribes OnDeviceEvent. OnDeviceEvent relays each device
 * event to the manager's listeners. The implementers set is guarded by a lock on itself and copied
 * out on read.
 */
using RENBEREN.Device;
using RENBEREN.Device.Events;
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RENBEREN
{
	public class ImplementersManager
	{
		private const String IPP320IMPLCLASS = "sdk.device.pinpad.IPP320.IPP320Implementation";
		private const String SC250IMPLCLASS = "sdk.device.pinpad.sc250.Sc250Implementation";
		private DeviceManager _sdkManager = null;

		public ImplementersManager (DeviceManager sdkManager)
		{
			XmlConfigurator.Configure();
			Log.Info("Enter");
			_sdkManager = sdkManager;
			Thread t = new Thread(initialize);
			t.Name = "Initialize Devices";
			t.Start();
			Log.Info ("Exit");
		}

		private void initialize() {
			Log.Info("Enter");
			IDeviceImplementation teliumImpl = createImpl(DeviceImplementationConst.TELIUM_IMPL);
			// SDKManager is set before Initialize, because the detect thread that Initialize starts
			// uses it to add the instance to the set.
			teliumImpl.SDKManager = _sdkManager;
			// The event handler is attached after Initialize, so events raised during Initialize
			// reach no listener.
			teliumImpl.Initialize ();
			teliumImpl.DeviceEvent += OnDeviceEvent;
			if (teliumImpl.IsPresent()) {
				Log.Info("Add Implementation to collection.");
				// createImpl already added a newly created instance, and HashSet.Add ignores an
				// element already present.
				addToCollection (teliumImpl);
			}

			Thread.Sleep(5000);

			Log.Info("Exit");
		}

		public void addToCollection(IDeviceImplementation deviceImplementation) {
			Log.Info("Enter");
			lock (implementers) {
				implementers.Add (deviceImplementation);
			}
			Log.Info ("Exit");
		}

		/// <summary>
		/// Returns a copy, so callers can enumerate it while the loader and detect threads add.
		/// </summary>
		public HashSet<IDeviceImplementation> getImplementers() {
			Log.Info("Enter.Exit");
			lock (implementers) {
				return new HashSet<IDeviceImplementation> (implementers);
			}
		}

		public IDeviceImplementation createImpl (String className) {
			Log.Info("Enter");
			IDeviceImplementation impl;
			// Repeated calls with one name return the cached instance, so each class name yields a
			// single object.
			if (devices.TryGetValue(className, out impl)) {
				Log.Info("Exit");
			return impl;
			}
			else if (Type.GetType (className)!= null) {
				System.Type t = Type.GetType (className);
				IDeviceImplementation instance = (IDeviceImplementation)Activator.CreateInstance (t);
				devices.Add (className, instance);
				addToCollection (instance);
				Log.Info ("Exit");
				return instance;
			} else {
				Log.Info ("Exit. Return null");
				return null;
			}
		}

		protected void OnDeviceEvent(Object sender, DeviceEventArgs e)
		{
			if (_sdkManager != null)
			{
				// The index loop reads Count on each pass and calls listeners on the thread that
				// raised the event.
				for (int i = 0; i <= (_sdkManager.Listeners.Count - 1); i++)
				{
					DeviceEventListener de = _sdkManager.Listeners[i];
					de.DeviceEventOccurred(sender, e);
				}
			}
		}
			
		private readonly HashSet<IDeviceImplementation> implementers = new HashSet<IDeviceImplementation>();
		private readonly Dictionary<String,IDeviceImplementation> devices = new Dictionary<String, IDeviceImplementation>();
		private static readonly ILog Log = LogManager.GetLogger(typeof(ImplementersManager));
	}
}
