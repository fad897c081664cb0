/*
 * Abstract base for an RBA service object on a Telium terminal. It holds device identity strings
 * for subclasses to fill, a slot for magnetic-reader data and an optional TeliumManager.
 * Initialize, Open, claim, release and Enable are virtual and only log here, while Close sends the
 * terminal offline through the manager. Dispose disposes the manager, and OnDataEvent and
 * OnErrorEvent pass event arguments to subscribers with this object as sender.
 */
using System;
using System.Text;
using RENBEREN.Device.Events;
using log4net;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public abstract class BaseSO : IDisposable
    {
        /// <summary>
        /// Identity strings start empty rather than null, so the getters and ToString return ""
        /// until a subclass assigns them.
        /// </summary>
        protected  String _physicalDeviceName = "";
        protected  String _deviceAppName = "";
        protected  String _deviceAppVersion = "";
        protected  String _deviceFirmwareVersion = "";

        /// <summary>
        /// Data that was read from magentic reader
        /// User need to retrieve this data from this property
        /// </summary>
        public MsrModel MSRData { get; set; }  
    
        /// <summary>
        /// Stays null when the parameterless constructor is used, which Dispose checks for.
        /// </summary>
        protected TeliumManager _teliumManager=null;

        protected TeliumManager TeliumManager
        {
            get { return _teliumManager; }
        }

        /// <summary>
        /// External user class to handle when DataEvent is received.
        /// </summary>
        public event DataEventHandler DataEvent;

        public event ErrorEventHandler ErrorEvent;
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(BaseSO));

        public BaseSO()
        {
            // Only this constructor loads the log4net XML configuration; the manager-taking
            // constructor does not configure logging.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        public BaseSO(TeliumManager mgr)
        {
            Log.Info("Enter");
            _teliumManager = mgr;
            Log.Info("Exit");
        }

        public virtual void Initialize(int device)
        {
            Log.Info("Enter");
            Log.Info("Exit");
        }

        public virtual String PhysicalDeviceName
        {
            get { return _physicalDeviceName; }
        }

        public virtual String DeviceAppName
        {
            get { return _deviceAppName; }
        }

        public virtual String DeviceAppVersion
        {
            get { return _deviceAppVersion; }
        }

        public virtual String DeviceFirmwareVersion
        {
            get { return _deviceFirmwareVersion; }
        }

        public virtual void Open()
        {
            Log.Info("Enter");
            Log.Info("Exit");
        }

        public virtual void Close()
        {
            Log.Info("Enter");
            // Goes through the manager's message handler, so the manager must have been supplied
            // before Close is called.
            _teliumManager.MessageHandler.SendOffline();
            Log.Info("Exit");
        }

        public virtual void claim()
        {
            Log.Info("Enter.Exit");
        }

        public virtual void release()
        {
            Log.Info("Enter.Exit");
        }

        public virtual void Enable(bool enable)
        {
            Log.Info("Enter.Exit");
        }

        public override string ToString()
        {
            // Builds four "Label: value" lines; with nothing assigned each line is just the label,
            // such as "DeviceAppName: " and a newline.
            StringBuilder retVal = new StringBuilder();
            retVal.Append("PhysicalDeviceName: ").AppendLine(_physicalDeviceName);
            retVal.Append("DeviceAppName: ").AppendLine(_deviceAppName);
            retVal.Append("DeviceAppVersion: ").AppendLine(_deviceAppVersion);
            retVal.Append("DeviceFirmwareVersion: ").AppendLine(_deviceFirmwareVersion);

            return retVal.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            // The object has no finalizer work left once the managed dispose has run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the manager this object was given, so that manager should not be used
                // after this object is disposed.
                if (_teliumManager != null)_teliumManager.Dispose();
            }
        }

        public void OnDataEvent(DataEventArgs e)
        {
            // Raises nothing when no handler is subscribed.
            if (DataEvent != null)
            {
                DataEvent(this, e);
            }
        }

        public void OnErrorEvent(ErrorEventArgs e)
        {
            if (ErrorEvent != null)
            {
                ErrorEvent(this,e);
            }
        }
    }
}
