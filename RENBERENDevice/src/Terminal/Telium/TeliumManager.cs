using log4net.Config;
using RENBEREN.Device.Events;
using RENBEREN.Device.Terminal.Telium.RBA;
using RENBEREN.Helpers;
using RENBEREN.Properties;
using log4net;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;

namespace RENBEREN.Device.Terminal.Telium
{
    /// <summary>
    /// Provides the public interface to use RENBEREN.
    /// </summary>
    public class TeliumManager : IDisposable
    {
        public bool Present
        {
            set;
            get;
        }

        public byte[] Info
        {
            set;
            get;
        }

        public Dictionary<String, String> DeviceInfo
        {
            set;
            get;
        }

        private IMessageHandler _messageHandler = null;

        public IMessageHandler MessageHandler
        {
            get { return _messageHandler; }
        }
        private ConfigurationManager configurationManager;

        /// <summary>
        /// Valid only after Initialize has created the configuration manager.
        /// </summary>
        public Device TerminalConfig { get { return configurationManager.TerminalCfg; } }
        private readonly static ILog Log = LogManager.GetLogger(typeof(TeliumManager));
        readonly Object key = new Object();

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TeliumManager()
        {
            // Loads the log4net configuration from the application config each time an instance is
            // created.
            XmlConfigurator.Configure();

            // Initialize the singleton event listener if configured to do so.
            if (Settings.Default.UsbDetect)
            {
                UsbEventsListener usbDeviceListener = new UsbEventsListener();
            }
            Log.Info("New instance.");
        }

        /// <summary>
        /// Tell RENBEREN what device to look for.  Ingenico will look for all supported devices, even if you pass a selected model.
        /// </summary>
        /// <param name="model"></param>
        /// <example>
        /// TeliumManager manager = new TeliumManager();
        /// manager.Initialize("iPP320");
        /// </example>
        public void Initialize(String model)
        {
            Log.Info("Enter");

            string connectionType = Settings.Default.ConnectionType;

            if (connectionType.Equals("SIM") || connectionType.Equals("TCP"))
            {
                // Simulation, and TCP to the iSC250 at TcpIp, use a canned identify reply as Info
                // and report the device as present without asking it.
                Info = RBAProtocolConst.RESP_07_RBA144;
                Present = true;

                Log.Debug(_messageHandler == null ? "MessageHandler is NULL" : "MessageHandler is not null");

                // Before initializing always dispose of the MessageHandler and set it to null.
                if (_messageHandler != null)
                {
                    _messageHandler.Dispose();
                    _messageHandler = null;
                }

                _messageHandler = new Terminal.Telium.RBA.MessageHandler(this, connectionType.Equals("TCP") ? 2 : 3);
            }
            else if (connectionType.Equals("SERIAL"))
            {
                // If detection fails, any handler from an earlier call is kept, and the
                // configuration manager below is rebuilt on it.
                if (detectSerial(model))
                {

                    Present = true;

                    Log.Debug(_messageHandler == null ? "MessageHandler is NULL" : "MessageHandler is not null");

                    // Before initializing always dispose of the MessageHandler and set it to null.
                    if (_messageHandler != null)
                    {
                        _messageHandler.Dispose();
                        _messageHandler = null;
                    }

                    _messageHandler = new Terminal.Telium.RBA.MessageHandler(this, 1);
                }
            }

            // The configuration manager is rebuilt on every call. With no handler it stays null,
            // and UpdateDevice and TerminalConfig then fail with a NullReferenceException, while
            // TerminalStatus reports the terminal offline.
            if (configurationManager != null)
            {
                configurationManager = null;
            }

            // Only way for the config to work is if the messageHandler is not null
            if (_messageHandler != null)
            {
                configurationManager = new ConfigurationManager(this);
            }

            Log.Info("Exit");
        }

        /// <summary>
        /// Queries the terminal for online status.
        /// </summary>
        /// <returns>The online state and the known device information.</returns>
        public Dictionary<String, String> TerminalStatus()
        {
            Log.Info("Enter");

            Dictionary<String, String> status = new Dictionary<String, String>();

            bool online = configurationManager != null && configurationManager.TerminalStatus();

            status.Add("Online", online?"true":"false");

            // DeviceInfo is refreshed only while online. When offline, the last known details are
            // still returned next to "Online" = "false".
            if (online && _messageHandler.DeviceInfo != null)
            {
                DeviceInfo = _messageHandler.DeviceInfo;
            }

            if (DeviceInfo != null)
            {
                foreach (KeyValuePair<string, string> info in DeviceInfo)
                {
                    // Add throws if DeviceInfo already holds an "Online" or "SDK_Version" key.
                    status.Add(info.Key, info.Value);
                }
                status.Add("SDK_Version", AssemblyHelpers.GetSdkVersionString());
                return status;
            }
            // Reached only when no device details were ever obtained, from detection or from an
            // online status query.
            status.Add("Status", "Device Not Attached");
            Log.Warn("Exit.  No device attached!");
            return status;
        }

        /// <summary>
        /// Queries all available serial ports to determine if the device is present.  If so, stores all device info for later retrieval.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private bool detectSerial(String model)
        {
            Log.Info("Enter");

            String[] portNames = SerialPort.GetPortNames();

            Log.Info("The following serial ports were found:");

            // The port must be configured, contain "COM" and appear in the system's port list;
            // otherwise the port is never opened.
            if (String.IsNullOrEmpty(Settings.Default.CdcCommPort) || Settings.Default.CdcCommPort.IndexOf("COM") == -1)
            {
                Log.Warn("Property Settings.Default.CdcCommPort not found and/or has invalid port name: " + (Settings.Default.CdcCommPort ?? "NULL"));
                return false;
            }

            Boolean found = false;

            foreach (String port in portNames)
            {
                Log.Info(port);
                if (port.Equals(Settings.Default.CdcCommPort))
                {
                    found = true;
                }
            }
            if (!found)
            {
                Log.Warn("Port " + Settings.Default.CdcCommPort + " not found!");
                return false;
            }

            // Check both the port name as well as the information the device provides to verify it's in fact a AXIUM device.
            bool exists = false;

            byte[] buffer = new byte[2048];

            SerialPort _SerialPort = new SerialPort();
            _SerialPort.PortName = Settings.Default.CdcCommPort;//Set your board COM
            _SerialPort.BaudRate = 115200;
            _SerialPort.Parity = Parity.None;
            _SerialPort.DataBits = 8;
            _SerialPort.StopBits = StopBits.One;
            _SerialPort.Handshake = Handshake.XOnXOff;
            _SerialPort.ReadTimeout = 1000;
            _SerialPort.WriteTimeout = 5000;

            try
            {
                _SerialPort.Open();
                _SerialPort.Write(RBAProtocolConst.MSG_07, 0, RBAProtocolConst.MSG_07.Length);

                int count = 0;
                int bytesRead = 0;

                // A reply counts only when it is longer than one byte. Up to four reads are tried,
                // each waiting at most the 1000 ms ReadTimeout for a first byte, then giving the
                // rest of the reply time to arrive (as Rs232Stream does) and reading what is
                // buffered; what they read is added up.
                while (bytesRead <= 1 && count < 4)
                {
                    try
                    {
                        bytesRead += _SerialPort.Read(buffer, bytesRead, 1);
                        System.Threading.Thread.Sleep(50);
                        bytesRead += _SerialPort.Read(buffer, bytesRead, _SerialPort.BytesToRead);
                    }
                    catch (TimeoutException)
                    {
                        // Nothing arrived within ReadTimeout; the next read waits again.
                    }
                    count++;
                    if (bytesRead > 1)
                    {
                        _SerialPort.Write(RBAProtocolConst.ACK_06, 0, RBAProtocolConst.ACK_06.Length);
                        // Info holds the whole 2048-byte buffer, including the unused zero bytes
                        // after the reply.
                        Info = buffer;
                        String bytesReadString = Encoding.ASCII.GetString(buffer);
                        if (bytesReadString.LastIndexOf("INGNAR") != -1)
                        {
                            // DeviceInfo is stored even when the model check below fails, so a
                            // different model leaves DeviceInfo filled while detection returns
                            // false.
                            DeviceInfo = MessageParser.ParseDeviceInfo(Info);

                            // Verify that the string contains the selected model.
                            if (bytesReadString.LastIndexOf(model) != -1)
                            {
                                exists = true;
                            }
                        }
                        break;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error("Serial Port cannot be accessed: ", ex);
                // Leave exists as false to indicate that it cannot determine if the device is present.
                exists = false;
            }
            catch (System.IO.IOException ex)
            {
                Log.Error("Serial Port cannot be opened: ", ex);
                // Leave exists as false to indicate that it cannot determine if the device is present.
                exists = false;
            }
            finally
            {
                Log.Info("Closing port");
                // Runs on success and on the caught errors, so the port is released before
                // Initialize builds its own handler.
                _SerialPort.Close();
            }

            Log.Info("Exit");

            return exists;
        }
        
        /// <summary>
        /// Performs all device updates based upon the configuration within the device.
        /// </summary>
        public void UpdateDevice()
        {
            Log.Info("Enter");

            // DeviceInfo must carry a "TERM" entry, which detection or an online status query
            // provides; otherwise nothing is configured.
            if (DeviceInfo != null && DeviceInfo.ContainsKey("TERM"))
                {
                    configurationManager.ConfigureTerminal(DeviceInfo["TERM"]);
                }
                else
                {
                    Log.Warn("Terminal not present in DeviceInfo");
                }

                Log.Info("Exit");
        }

        /// <summary>
        /// Disposes of all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TeliumManager()
        {
            // The finalizer path releases nothing, because the message handler is a managed object
            // that may already be finalized.
            Dispose(false);
        }

        /// <summary>
        /// Disposes of the all resources held onto by this class.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                {
                    // The handler is disposed only through Dispose(), never from the finalizer.
                    if (_messageHandler != null)
                    {
                        _messageHandler.Dispose();
                        _messageHandler = null;
                    }
                }
            }
        }
    }
}
