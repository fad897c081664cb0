using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RENBEREN.Device.Events;
using System.Threading;
using log4net;
using log4net.Config;

namespace RENBEREN.Device
{
    /// <summary>
    /// EmvTag contains the tags from EMV data
    /// </summary>
    [Serializable]
    public class EmvTag
    {
        private string _tag = "";
        private string _length = "";
        private string _value = "";

        public EmvTag(string tag, string length, string value)
        {
            // Length is stored as given and is never checked against the value.
            _tag = tag;
            _length = length;
            _value = value;
        }

        /// <summary>
        /// Gets the tag value
        /// </summary>
        public string Tag
        {
            get { return _tag; }
        }

        /// <summary>
        /// Gets the length of the tag value
        /// </summary>
        public string Length
        {
            get { return _length; }
        }

        /// <summary>
        /// Gets the tag value
        /// </summary>
        public string Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Gets the tag as a Json string containing the name and value.
        /// </summary>
        public string JsonString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('{');
                // Fields are inserted unescaped, so a quote or backslash in a field yields invalid
                // JSON. Example: tag "5A", length "08", value "1234" gives
                // {"tag":"5A","length":"08","value":"1234"}.
                sb.Append('"').Append("tag").Append('"').Append(':').Append('"').Append(_tag).Append('"');
                sb.Append(',');
                sb.Append('"').Append("length").Append('"').Append(':').Append('"').Append(_length).Append('"');
                sb.Append(',');
                sb.Append('"').Append("value").Append('"').Append(':').Append('"').Append(_value).Append('"');
                sb.Append('}');
                return sb.ToString();
            }
        }
        /// <summary>
        /// Returns the tag name and value within a formatted string. 
        /// </summary>
        public override string ToString()
        {
            // Produces the same text as JsonString.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append('"').Append("tag").Append('"').Append(':').Append('"').Append(_tag).Append('"');
            sb.Append(',');
            sb.Append('"').Append("length").Append('"').Append(':').Append('"').Append(_length).Append('"');
            sb.Append(',');
            sb.Append('"').Append("value").Append('"').Append(':').Append('"').Append(_value).Append('"');
            sb.Append('}');
            return sb.ToString();
        }
    }


    public abstract class DeviceImplementation : IDeviceImplementation, IDisposable
    { 
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeviceImplementation));

        private Queue<DeviceAction> _queue;
        private SyncEvents _syncEvents;
        protected bool _present;
        private bool _online;
        private Dictionary<string, bool> m_DeviceCapabilityMap;
        private Dictionary<string, Delegate> deviceListeners;
        private Thread _worker;

        /// <summary>
        /// Gets and sets the device information.
        /// </summary>
        public virtual Dictionary<string, string> DeviceInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and set the device management SDK.
        /// </summary>
        public virtual DeviceManager SDKManager
        {
            get;
            set;
        }

        /// <summary>
        /// Adds or remove method to a the event handlers list
        /// </summary>
        public event SDKEventHandler DeviceEvent
        {
            add
            {
                lock (deviceListeners)
                {
                    // Delegate.Combine with a null current value returns just the new handler, so
                    // the first subscription needs no special case.
                    deviceListeners["DeviceEvent"] =
                        Delegate.Combine(deviceListeners["DeviceEvent"], value);
                }
            }
            remove
            {
                lock (deviceListeners)
                {
                    deviceListeners["DeviceEvent"] =
                        Delegate.Remove(deviceListeners["DeviceEvent"], value);
                }
            }
        }

        /// <summary>
        /// Raises device event.
        /// </summary>
        /// <param name="e">device event arguments</param>
        public void RaiseDeviceEvent(DeviceEventArgs e)
        {
            // The delegate is copied to a local so the null check and the call use the same value
            // even if a listener is removed in between. Handlers run on the caller's thread.
            SDKEventHandler handler = (SDKEventHandler)deviceListeners["DeviceEvent"];
            if (handler != null)
            {
                handler(this, e);
            }
        }
        protected bool _isInitialized = false;
        private bool disposed = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DeviceImplementation()
        {
            // Setup logging
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _queue = new Queue<DeviceAction>();
            _syncEvents = new SyncEvents();

            deviceListeners = new Dictionary<string, Delegate>();
            // Both keys must exist up front, because the event accessors and RaiseDeviceEvent
            // index the dictionary directly and a missing key would throw KeyNotFoundException.
            deviceListeners.Add("DeviceEvent", null);
            deviceListeners.Add("DeviceErrorEvent", null);

            // The worker starts before any derived constructor body runs, so it can already be
            // waiting while subclass fields are still unset. It is a foreground thread, so the
            // process stays alive until Close or Dispose signals it to exit.
            Thread t = new Thread(ThreadRun);
            t.Name = GetType().Name;
            t.Start();
            _worker = t;

            Log.Info("Exit");
        }

        /// <summary>
        /// Initialize the device implementation to begin work.  This function is called
        /// after notification of a new device is recieved.
        /// </summary>
        public virtual void Initialize()
        {
            Log.Info("Enter.Exit");
        }

        /// <summary>
        /// Returns true if the device has been initialized successfully.
        /// </summary>
        /// <returns>Returns true if Initialize() call was successful.  Returns false otherwise.</returns>
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        protected virtual void ProcessSystemEvent(Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessUsbEvent(Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessMSRRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessEMVRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessPINPadRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessDisplayRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }


        protected virtual void ProcessDeviceRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        protected virtual void ProcessSignatureCaptureRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter.Exit");
        }

        /// <summary>
        /// Performs routing of request based on request type.
        /// 
        /// Extend this class to process each request.
        /// </summary>
        public virtual void ProcessAction(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter. Process Request: " + actionName);

            // Every request must carry a "RequestType" entry. Matching is exact and
            // case-sensitive, and unknown types are logged and dropped.
            if (data == null || !data.ContainsKey("RequestType"))
            {
                Log.Info("Request cannot be processed.  Data is null and/or request type indicator missing");
                return;
            }
            switch (data["RequestType"])
            {
                case "UsbEvent":
                case "System":
                    // System events are routed without the action name.
                    ProcessSystemEvent(data);
                    break;
                case "MSR":
                    ProcessMSRRequest(actionName, data);
                    break;
                case "EMV":
                    ProcessEMVRequest(actionName, data);
                    break;
                case "PINPad":
                    ProcessPINPadRequest(actionName, data);
                    break;
                case "Display":
                    ProcessDisplayRequest(actionName, data);
                    break;
                case "SignatureCapture":
                    ProcessSignatureCaptureRequest(actionName, data);
                    break;
                case "Device":
                    ProcessDeviceRequest(actionName, data);
                    break;
                default:
                    Log.Warn("Unknown Request Type");
                    break;
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// Gets the terminal status.
        /// </summary>
        public virtual Dictionary<string, string> TerminalStatus()
        {
            Log.Info("Enter.Exit");
            // The base returns null, so callers must handle null unless a derived class overrides
            // this.
            return null;
        }


        /// <summary>
        /// Gets the Manager from the device.
        /// </summary>
        /// <returns> DeviceManager object </returns>
        public DeviceManager GetManager()
        {
            Log.Info("Enter.Exit");
            return null;
        }

        /// <summary>
        /// Gets the present state for the device.
        /// 
        /// True indicates the device is online and present.
        /// False otherwise.
        /// </summary>
        public virtual bool IsPresent()
        {
            Log.Info("Enter.Exit: " + _present.ToString());
            // Only the presence flag is returned; online state is kept separately by SetOnline and
            // IsOnline.
            return _present;
        }
        /// <summary>
        /// Sets the present state for the device. 
        /// 
        /// True indicates the device is online and present.
        /// False otherwise.
        /// </summary>
        /// <param name="present">indicates if the device is present</param>
        public virtual void SetPresent(bool present)
        {
            Log.Info("Enter.Exit: " + present.ToString());
            _present = present;
        }


        /// <summary>
        /// Set the device online or offline
        /// </summary>
        /// <param name="online">indicates it the device is online or offline</param>
        public void SetOnline(bool online)
        {
            Log.Info("Enter.Exit: " + online.ToString());            
            _online = online;
        }

        /// <summary>
        /// Transaction with the device is available.
        /// </summary>
        public bool IsOnline()
        {
            Log.Info("Enter.Exit: " + _online.ToString());
            return _online;
        }

        /// <summary>
        /// Closes the device thread defined for the device.
        /// </summary>
        public virtual void Close()
        {
            // Call this before Dispose, because Dispose sets _syncEvents to null and a later Close
            // would throw NullReferenceException.
            _syncEvents.ExitThreadEvent.Set();
            Log.Info("Enter.Exit");
        }

        /// <summary>
        /// Enqueues a DeviceAction object for processing.
        /// </summary>
        public void RequestAction(DeviceAction da)
        {
            Log.Info("Enter");
            lock (((ICollection)_queue).SyncRoot)
            {
                _queue.Enqueue(da);
                // Signalling inside the lock ties the wake-up to the enqueue, so the worker cannot
                // take the lock between the two steps.
                _syncEvents.NewItemEvent.Set();
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// Dequeues Device Action object and "processes" it.
        /// </summary>
        public void ThreadRun()
        {
            Log.Info("Enter. | " + Thread.CurrentThread.Name);
            // The loop ends only when the handle at index 1 of EventArray is signalled; any other
            // index dequeues every queued action, since requests made before the wake-up share
            // one signal.
            while (WaitHandle.WaitAny(_syncEvents.EventArray) != 1)
            {
                Log.Info("Device Implementation thread waiting for request.");
                // The action runs while the queue lock is held, so RequestAction on other threads
                // blocks until the current action's process call returns.
                lock (((ICollection)_queue).SyncRoot)
                {
                    while (_queue.Count > 0)
                    {
                        DeviceAction current = _queue.Dequeue();

                        Log.Info("Processing: {0} request " + current.ActionName);

                        current.process(this);
                    }
                }
            }
            Log.Info("Exit. | " + Thread.CurrentThread.Name);
        }

        public void SetDeviceCapability(string cap)
        {
            Log.Info("Enter");
            if (m_DeviceCapabilityMap == null)
            {
                m_DeviceCapabilityMap = new Dictionary<string, bool>();
            }
            // Null, empty and one-character names are ignored. Removing and then adding makes a
            // repeated call overwrite rather than throw on a duplicate key.
            if (cap != null && cap.Length > 1)
            {
                if (m_DeviceCapabilityMap.ContainsKey(cap))
                    m_DeviceCapabilityMap.Remove(cap);
                m_DeviceCapabilityMap.Add(cap, true);
            }
            Log.Info("Exit");
        }

        public void RemoveDeviceCapability(string cap)
        {
            Log.Info("Enter");
            if (m_DeviceCapabilityMap != null)
            {
                if (cap != null && m_DeviceCapabilityMap.ContainsKey(cap))
                {
                    m_DeviceCapabilityMap.Remove(cap);
                }
            }
            Log.Info("Exit");
        }
        public bool IsDeviceCapable(string cap)
        {
            Log.Info("Enter");
            bool rVal = false;
            if (m_DeviceCapabilityMap != null)
            {
                // Only key presence counts; the stored flag is always true. Before any capability
                // is set this returns false, but afterwards a null cap throws
                // ArgumentNullException.
                rVal = m_DeviceCapabilityMap.ContainsKey(cap);
            }
            Log.Info("Exit");
            return rVal;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed wait handles are released, and only on the explicit Dispose path.
            // The finalizer path touches no other managed objects.
            if (disposing)
            {
                // free other managed objects that implement
                // IDisposable only
                if (_syncEvents != null)
                {
                    // The worker is told to exit, as Close does, and is waited for, so it neither
                    // waits forever nor waits on disposed handles.
                    _syncEvents.ExitThreadEvent.Set();
                    if (Thread.CurrentThread != _worker)
                        _worker.Join();
                    _syncEvents.Dispose();
                    _syncEvents = null;
                }
            }

            if (disposed)
                return;
            if (disposing)
                disposed = true;
        }

        ~DeviceImplementation()
        {
            Dispose(false);
        }
    }
}
