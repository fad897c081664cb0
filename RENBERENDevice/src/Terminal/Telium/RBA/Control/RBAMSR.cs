/*
 * Adapts the Telium RBA magnetic stripe service object to the generic card reader device. The
 * constructor subscribes to the service object's data and error events before initializing it, so
 * events raised during initialization already reach the handlers. Open, Enable and Close forward
 * straight to the service object. Each data or error event is turned into a string dictionary and
 * raised through the shared DeviceImplementation as a card reader device event.
 */
using System;
using System.Collections.Generic;
using RENBEREN.Device.Terminal.Telium.RBA.Service;
using RENBEREN.Device.Events;
using RENBEREN.Device.Util;
using static RENBEREN.Device.Data.DeviceDataContracts;

namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    public class RBAMSR : MSRDevice
    {
        
        private DeviceImplementation _implementation;

        protected MSRSO m_MSRSO = null;

        public RBAMSR(TeliumManager mgr, DeviceImplementation impl)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _implementation = impl;
            String term = _implementation.DeviceInfo["TERM"];

            m_MSRSO = new MSRSO(mgr);
            m_MSRSO.DataEvent += new DataEventHandler(this.DataOccurred);
            m_MSRSO.ErrorEvent += new ErrorEventHandler(this.ErrorOccurred);

            Log.Info(_implementation.DeviceInfo);

            Initialize();
            Log.Info("Exit");
        }

        public override void Initialize()
        {
            Log.Info("Enter");
            m_MSRSO.Initialize((int)RENBEREN.Device.Terminal.Telium.RBA.Service.DeviceServiceObject.DeviceServiceObjectType.MSRSO);
           
            Log.Info("Exit");
        }


        public void ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Log.Info("Enter");

            // Errors start from a JSON template holding "0" values and an empty description. Only
            // three fields are overwritten, so errorDescription keeps the template's value.
            RENBEREN.Device.Data.DeviceDataContracts.ErrorInfo errorInfo = RENBEREN.Device.Util.Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            errorInfo.errorType = e.Command;
            errorInfo.errorCodeType = "CardReadResponseCode";
            errorInfo.errorResponseCode = e.ErrorResponseCode;

            // The ErrorInfo is serialized back to JSON and flattened to a dictionary, so the error
            // travels in the same string-map form as data events.
            Dictionary<string, string> dict = RENBEREN.Device.Util.Conversion.JsonToDictionary(RENBEREN.Device.Util.Conversion.SerializeErrorInfo(errorInfo));

            // Unlike data events, the error event is tagged with the failing command rather than
            // with the service object's data type.
            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceImplementation.DEVICE_TYPE_CARD_READER, e.Command, dict);
            _implementation.RaiseDeviceEvent(sendEvent);
            Log.Info("Exit");
        }

        public void DataOccurred(object sender, DataEventArgs e)
        {
            Log.Info("Enter: | " + e.Status);

            // DataType and Source are always present. The card fields below are added only when
            // the service object holds parsed card data, so consumers must handle a map with just
            // these two keys.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("DataType", m_MSRSO.DataType.ToString());
            dict.Add("Source", e.Status.ToString());

            if (m_MSRSO.MSRData != null)
            {
                dict.Add("pan", m_MSRSO.MSRData.AccountNumber);
                dict.Add("expDate", m_MSRSO.MSRData.ExpirationDate);
                dict.Add("serviceCode", m_MSRSO.MSRData.ServiceCode);
                dict.Add("track1data", m_MSRSO.MSRData.Track1DataString);
                dict.Add("track2data", m_MSRSO.MSRData.Track2DataString);
                dict.Add("ksn", m_MSRSO.MSRData.KSN);
                dict.Add("encryptedData", m_MSRSO.MSRData.EncryptedData);
                dict.Add("nonIsoData", m_MSRSO.MSRData.NonIsoDataString);
                dict.Add("lastName", m_MSRSO.MSRData.LastName);
                dict.Add("firstName", m_MSRSO.MSRData.FirstName);
            }

            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_DATA, DeviceImplementation.DEVICE_TYPE_CARD_READER, m_MSRSO.DataType, dict);
            _implementation.RaiseDeviceEvent(sendEvent);

            Log.Info("Exit");
        }

        /// <summary>
        /// Enables the device to be ready for data response
        /// 
        /// </summary>
        /// <param name="data"></param>
        public override void Enable(Dictionary<string, string> data)
        {
            Log.Info("Enter");

            // The options map is passed through unchanged; this class does not inspect it.
            m_MSRSO.Enable(data);
            Log.Info("Exit");
        }


        public override void Open()
        {
            Log.Info("Enter");
            m_MSRSO.Open();
            Log.Info("Exit");
        }

        public override void Close()
        {
            Log.Info("Enter");
            m_MSRSO.Close();
            Log.Info("Exit");
        }

     
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(RBAMSR));
    }
}
