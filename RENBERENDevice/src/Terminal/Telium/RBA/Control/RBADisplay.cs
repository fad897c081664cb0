using RENBEREN.Device.Data;
using static RENBEREN.Device.Data.DeviceDataContracts;
using RENBEREN.Device.Events;
using RENBEREN.Device.Terminal.Telium.RBA.Service;
using RENBEREN.Device.Util;
using System.Collections.Generic;
using log4net;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    /// <summary>
    /// Display control that turns DisplaySO events into device events for the host, tagged with the
    /// terminal's name, serial number and software version.
    /// </summary>
    public class RBADisplay : Display
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RBADisplay));

        private DeviceImplementation _implementation;

        protected DisplaySO m_DisplaySO = null;

        public RBADisplay(TeliumManager mgr, DeviceImplementation impl)
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            _implementation = impl;
            // DeviceInfo may not be loaded yet or may lack "TERM", as DataOccurred allows; the
            // value itself is not used.
            string terminalName = _implementation.DeviceInfo != null && _implementation.DeviceInfo.ContainsKey("TERM") ? _implementation.DeviceInfo["TERM"] : null;

            //Instantiate the remote display and attach an event delegate
            m_DisplaySO = new DisplaySO(mgr);
            m_DisplaySO.DataEvent += DataOccurred;
            m_DisplaySO.ErrorEvent += ErrorOccurred;

            Log.Info(_implementation.DeviceInfo);
               
            this.Initialize();

            Log.Info("Exit");
        }

        /// <summary>
        /// Initialize the teinal, display,
        /// </summary>
        public override void Initialize()
        {
            Log.Info("Enter");
            m_DisplaySO.Initialize(DeviceConst.DEVICE_DISPLAY);

            Log.Info("Exit");
        }

        public void ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Log.Info("Enter");

            //Convert JSON string to object; load event data; serialize to JSON string and transform result to dictionary
            ErrorInfo errorInfo = Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            errorInfo.errorType = e.Command;
            errorInfo.errorCodeType = "DisplayResponseCode";
            errorInfo.errorResponseCode = e.ErrorResponseCode;

            Dictionary<string, string> eventData = Conversion.JsonToDictionary(Conversion.SerializeErrorInfo(errorInfo));

            DeviceEventArgs deviceEvent = new DeviceEventArgs(
                DeviceEvents.DEVICE_EVENT_ERROR,
                DeviceConst.DEVICE_DISPLAY,
                m_DisplaySO.DataType, 
                eventData);

            _implementation.RaiseDeviceEvent(deviceEvent);

            Log.Info("Exit");
        }

        public void DataOccurred(object sender, DataEventArgs e)
        {
            Log.Info("Enter: | " + e.Status);
            
            Dictionary<string, string> eventData = new Dictionary<string, string>();

            //pack the event data with all relevant data for return to Retail and Gateway
            if (m_DisplaySO.DataType == DeviceConst.DATA_TYPE_DISPLAY_FORM)
            {
                eventData.Add("ButtonId", m_DisplaySO.ButtonId.ToString("X"));
            }

            //These are available even outside of a dispay event, so we'll send them along with everything we were able to safely retrieve from the display
            if( _implementation.DeviceInfo != null)
            {
                // DeviceInfo must hold "TERM", "SN" and "APP_VER", or the indexer throws.
                eventData.Add("TerminalName", _implementation.DeviceInfo["TERM"]);
                eventData.Add("TerminalSN", _implementation.DeviceInfo["SN"]);
                eventData.Add("TerminalAppVer", _implementation.DeviceInfo["APP_VER"]);
            }

            //Send a copy of the data to Retail and the Host Application
            DeviceEventArgs deviceEvent = new DeviceEventArgs(
                DeviceEvents.DEVICE_EVENT_DATA,
                DeviceConst.DEVICE_DISPLAY,
                m_DisplaySO.DataType,
                eventData);

            _implementation.RaiseDeviceEvent(deviceEvent);

           Log.Info("Exit");
        }

        /// <summary>
        /// Enables the display according to parameters
        /// </summary>
        public override void EnableDisplay(Dictionary<string, string> data)
        {
            Log.Info("Enter");
       
            m_DisplaySO.EnableDisplay(data);

            Log.Info("Exit"); 
        }
    }
}
