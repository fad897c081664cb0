/*
 * Base for pin pad terminals. It finds the hardware on a worker thread, then builds or
 * re-initializes five sub-devices (stripe reader, smart card reader, PIN entry, signature capture,
 * display) through factory methods that a subclass supplies. Initialize starts detect on a new
 * thread. detect calls initializeDevices only when IsPresent reports true, then registers this
 * object with the manager's implementers collection. The protected device fields are shared state:
 * a null field is filled by its Create method, and a non-null one is re-initialized in place. The
 * online flag, set after initialization, gates ProcessAction, so only a "UsbEvent" action gets
 * through while offline.
 */
namespace RENBEREN.Device.Terminal
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using log4net;
    using RENBEREN.Device.Terminal.Telium.RBA.Control;
    using log4net.Config;


    /// <summary>
    /// Performs the pin pad implementation.
    /// </summary>
    public abstract class PinPadImplementation : DeviceImplementation
    {

        private static readonly ILog Log = LogManager.GetLogger(typeof(PinPadImplementation));

        #region Protected Members

        /// <summary>
        /// These fields keep the sub-devices across detection passes, so a later pass reuses them
        /// instead of calling the Create methods again.
        /// </summary>
        protected MSRDevice m_MSRDevice = null;
        protected PINPadDevice m_PINPadDevice = null;
        protected SmartCardRWDevice m_SmartCardRWDevice = null;
        protected Display m_Display = null;
        protected SignatureCaptureDevice m_SignatureCaptureDevice = null;

        #endregion Protected Members

        #region Constructors

        public PinPadImplementation()
        {
            // Loads log4net settings from the application configuration before the first log call.
            XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        #endregion Constructors


        #region Protected Methods
        /// <summary>
        /// initializeDevices calls these factories only while the matching field is null. A null
        /// return leaves the field null, so the next pass calls the factory again.
        /// </summary>
        protected abstract Display CreateDisplay();

        protected abstract MSRDevice CreateMSRDevice();

        protected abstract SmartCardRWDevice CreateSmartCardRWDevice();

        protected abstract PINPadDevice CreatePINPadDevice();

        protected abstract SignatureCaptureDevice CreateSignatureCaptureDevice();

        #endregion Protected Methods

        public override DeviceManager SDKManager { get; set; }

        public override void Initialize()
        {
            Log.Info("Enter");
            // Detection runs on its own thread, so Initialize returns before the sub-devices
            // exist. Callers cannot assume the devices are ready once it returns.
            Thread t = new Thread(new ThreadStart(detect));
            t.Name = "InitializePINPad";
            t.Start();
            Log.Info("Exit");
        }

        protected virtual void detect()
        {
            Log.Info("Enter");
            // When the hardware is absent, nothing is created or registered. The method can be run
            // again later, as the Telium subclass does after a USB insert.
            if(IsPresent())
            {
                initializeDevices();
                SDKManager.GetImplementersManager().addToCollection(this);
            }
            Log.Info("Exit");
        }

        private void initializeDevices()
        {
            Log.Info("Enter");
            // If the terminal is already online, a previous pass has finished and a repeated
            // detect leaves the devices alone. The online flag has to be cleared first for
            // re-initialization to happen.
            if (IsOnline())
            {
                return;
            }

            // The five device steps run in order inside one try. An exception from one step skips
            // the later devices, yet the online flag below is still set.
            try
            {
                /*****************************************************
                 * MSRDevice 
                 *****************************************************/
                if (m_MSRDevice != null)
                    m_MSRDevice.Initialize();
                else
                    m_MSRDevice = CreateMSRDevice();

                /*****************************************************
                 * Smart Card Reader 
                 *****************************************************/
                if (m_SmartCardRWDevice != null)
                    m_SmartCardRWDevice.Initialize();
                else
                    m_SmartCardRWDevice = CreateSmartCardRWDevice();

                /*****************************************************
                 * PIN Pad
                 *****************************************************/
                if (m_PINPadDevice != null)
                    m_PINPadDevice.Initialize();
                else
                    m_PINPadDevice = CreatePINPadDevice();

                /*****************************************************
                 * Signature Capture Device
                 *****************************************************/
                if (m_SignatureCaptureDevice != null)
                    m_SignatureCaptureDevice.Initialize();
                else
                    m_SignatureCaptureDevice = CreateSignatureCaptureDevice();

                /*****************************************************
                 * Display 
                 *****************************************************/
                if (m_Display != null)
                    m_Display.Initialize();
                else
                    m_Display = CreateDisplay();
            }
            catch (Exception ex)
            {
                Log.Error("PinPadImplementation.initializeDevices Exception message.", ex);
            }
            SetOnline(true);
            Log.Info("Exit");
        }


        public override void ProcessAction(string actionName, System.Collections.Generic.Dictionary<string, string> data)
        {
            Log.Info("Enter");
            // While offline, every action except "UsbEvent" is dropped silently; the insert event
            // still gets through and brings the device back. actionName must not be null, since
            // Equals is called on it.
            if(IsOnline() || actionName.Equals("UsbEvent"))
            {
                base.ProcessAction(actionName, data);
            }
            Log.Info("Exit");
        }
	
    }
}
