/*
 * Adapts the Telium RBA PIN pad service object to the generic PIN pad device. The constructor
 * subscribes to the service object's data and error events before initializing it. EnablePINEntry
 * forwards the request options. The resulting events are turned into string dictionaries and
 * raised through the shared DeviceImplementation as PIN input events.
 */
using System.Collections.Generic;
using RENBEREN.Device.Terminal.Telium.RBA.Service;
using RENBEREN.Device.Events;
using static RENBEREN.Device.Data.DeviceDataContracts;
using RENBEREN.Device.Util;

namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    public class RBAPINPad : PINPadDevice
    {
        private DeviceImplementation _implementation;

        protected PINPadSO m_PINPadSO = null;

        public RBAPINPad(TeliumManager mgr, DeviceImplementation impl)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _implementation = impl;

            m_PINPadSO = new PINPadSO(mgr);
            m_PINPadSO.DataEvent += new DataEventHandler(this.DataOccurred);
            m_PINPadSO.ErrorEvent += new ErrorEventHandler(this.ErrorOccurred);
            Initialize();

            Log.Info("Exit");
        }

        public override void Initialize()
        {
            Log.Info("Enter");
            m_PINPadSO.Initialize((int)RENBEREN.Device.Terminal.Telium.RBA.Service.DeviceServiceObject.DeviceServiceObjectType.PINPadSO);
            Log.Info("Exit");
        }

        public override void EnablePINEntry(Dictionary<string, string> data)
        {
            Log.Info("Enter");
            m_PINPadSO.EnablePINEntry(data);
            Log.Info("Exit");
        }

        public void DataOccurred(object sender, DataEventArgs e)
        {
            Log.Info("Enter: | " + e.Status);
            // Only PIN data is forwarded; a data event of any other type is logged and dropped
            // without raising anything.
            if (m_PINPadSO.DataType == DeviceImplementation.DATA_TYPE_PIN)
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("DataType", DeviceImplementation.DATA_TYPE_PIN.ToString());
                // The encrypted PIN and its KSN are read from the service object's properties when
                // the event fires, not from the event arguments.
                dict.Add("encryptedPIN", m_PINPadSO.EncryptedPIN);
                dict.Add("pinKSN", m_PINPadSO.KSN);

                DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_DATA, DeviceImplementation.DEVICE_TYPE_PIN_INPUT_HANDLER, m_PINPadSO.DataType, dict);
                _implementation.RaiseDeviceEvent(sendEvent);
            }
            Log.Info("Exit");
        }

        public void ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Log.Info("Enter");

            // The error is built from the same JSON template as in the other RBA control classes,
            // with a code type that names the PIN entry response set.
            RENBEREN.Device.Data.DeviceDataContracts.ErrorInfo errorInfo = RENBEREN.Device.Util.Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            errorInfo.errorType = e.Command;
            errorInfo.errorCodeType = "PINEntryResponseCode";
            errorInfo.errorResponseCode = e.ErrorResponseCode;

            Dictionary<string, string> dict = RENBEREN.Device.Util.Conversion.JsonToDictionary(RENBEREN.Device.Util.Conversion.SerializeErrorInfo(errorInfo));

            // The error event carries the service object's current data type, not e.Command as the
            // card reader and EMV controls do.
            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceImplementation.DEVICE_TYPE_PIN_INPUT_HANDLER, m_PINPadSO.DataType, dict);
            _implementation.RaiseDeviceEvent(sendEvent);
            Log.Info("Exit");
        }
        private static readonly log4net.ILog Log =
           log4net.LogManager.GetLogger(typeof(RBAPINPad));

    }

    
}
