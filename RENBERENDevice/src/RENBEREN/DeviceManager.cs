/*
 * Process-wide entry point for the SDK: a lazily created singleton that owns the listener list
 * and, after StartUp, an ImplementersManager that loads device implementations on a background
 * thread. Requests fan out to every loaded implementation, and results come back as events that
 * ImplementersManager forwards to subscribed listeners. TerminalStatus queries the loaded set and
 * ShutDown closes it. StartUp must run before ShutDown or TerminalStatus, which read
 * implementersManager without a null check.
 */
using RENBEREN.Device;
using RENBEREN.Device.Events;
using RENBEREN.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using log4net.Config;

namespace RENBEREN
{
	public sealed class DeviceManager
	{
		public List<DeviceEventListener> Listeners { get; private set; }
        /// <summary>
        /// volatile so a thread skipping the lock in Instance never sees a partly built object.
        /// </summary>
        private static volatile DeviceManager instance; 
	    private static object syncRoot = new Object();
		private ImplementersManager implementersManager;
		private static readonly ILog Log = LogManager.GetLogger(typeof(DeviceManager));

		private DeviceManager()
		{
			Listeners = new List<DeviceEventListener>();
			XmlConfigurator.Configure();
			Log.Info(AssemblyHelpers.GetSdkVersionString());
		}

	    public static DeviceManager Instance
	    {
	        get 
			{
	            if (instance == null) 
				{
	                lock (syncRoot) 
					{
	                    // This second check inside the lock stops two threads that both saw null
	                    // from each creating an instance.
	                    if (instance == null) 
							instance = new DeviceManager();
	                }
	            }
	            return instance;
	        }
	    }

		public void StartUp()
		{
			Log.Info ("Enter");
			// Returns at once; implementations appear later as the loader thread adds them, so
			// early requests may reach none.
			implementersManager = new ImplementersManager (this);
			Log.Info ("Exit");
		}

		public void ShutDown()
		{
			Log.Info("Enter");
			HashSet<IDeviceImplementation> implementers = implementersManager.getImplementers ();
			foreach (DeviceImplementation impl in implementers) {
				impl.Close();
			}
			Log.Info ("Exit");
		}

		public void SubscribeToEvent(DeviceEventListener listener)
		{
			Listeners.Add(listener);
		}

		public void UnSubscribeFromEvent(DeviceEventListener listener)
		{
			Listeners.Remove(listener);
		}

		/// <summary>
		/// Sends request for impl. to act up. 
		/// This happens async and results of the requests are available in a separate thread
		/// in the form of Listener Event
		/// </summary>
		/// <param name="actionName">Action name.</param>
		/// <param name="data">Data.</param>
		public void Request(String actionName, Dictionary<String,String> data)
		{
			Log.Info("[string, Dictionary] Enter");
			if (Log.IsDebugEnabled)
			{
				String dataString = String.Join (";  ", data.Select (x => x.Key + "=" + x.Value).ToArray ());
				Log.Debug (dataString);
			}
			Request (new DeviceAction (actionName, data));
			Log.Info ("[string, Dictionary] Exit");
		}

		public void Request(DeviceAction action)
		{
			Log.Info ("Enter [DeviceAction]");
			// Before StartUp the request is dropped silently, and each implementation gets the
			// same action object.
			if (implementersManager != null) {
				HashSet<IDeviceImplementation> impls = implementersManager.getImplementers ();
				foreach (IDeviceImplementation impl in impls) { 
					impl.RequestAction (action);
				}
			}
			Log.Info ("Exit [DeviceAction]");
		}

		public Dictionary<String,String> TerminalStatus() {
			Log.Info("Enter");
			HashSet<IDeviceImplementation> implementers = implementersManager.getImplementers ();
			foreach (IDeviceImplementation impl in implementers) {
				// Uses the first implementation, in set order, that reports DeviceInfo. Online
				// goes in first, so a DeviceInfo key named Online would make Add throw.
				if (impl.DeviceInfo != null) {
					Dictionary<String,String> myInfo = new Dictionary<String, String> ();
					myInfo.Add ("Online", (impl.IsOnline () ? "true" : "false"));
					foreach (KeyValuePair<String,String> kpair in impl.DeviceInfo) {
						myInfo.Add (kpair.Key, kpair.Value);
					}
					myInfo.Add ("SDK_Version", AssemblyHelpers.GetSdkVersionString());
					return myInfo;
				}
			}
			Dictionary<String,String> status = new Dictionary<String, String> ();
			status.Add ("Online", "false");
			status.Add ("Status", "Device Not Attached");
			Log.Warn ("Exit.  No device attached!");
			return status;
		}

		public ImplementersManager GetImplementersManager() {
			return implementersManager;
		}

	}
}
