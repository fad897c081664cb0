/*
 * Adapts the Telium RBA signature capture service object to the generic signature capture device
 * and turns captured signatures into point lists. The constructor subscribes to the service
 * object's data and error events before initializing it, and BeginCapture, Open and Close forward
 * to it. On each data event the raw signature bytes, their format and the decoded points are kept
 * in this instance. The points are then serialized to JSON and raised through the shared
 * DeviceImplementation as signature data. Error events are mapped to response code types according
 * to the command that failed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RENBEREN.Device.Terminal.Telium.RBA.Service;
using RENBEREN.Device.Events;
using System.Drawing;
using RENBEREN.Device.Util;
using static RENBEREN.Device.Data.DeviceDataContracts;
using System.Runtime.Serialization.Json;
using System.IO;
using ErrorEventArgs = RENBEREN.Device.Events.ErrorEventArgs;
using ErrorEventHandler = RENBEREN.Device.Events.ErrorEventHandler;
using System.Drawing.Imaging;

namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    public class RBASignatureCapture : SignatureCaptureDevice
    {
        
        private DeviceImplementation _implementation;

        // Signature Cept message Data 

        private Point[] signatureData = null;
        private byte[] signatureDataRaw = null;
        private int signatureFormat = 0;

        /// <summary>
        /// This list is rebuilt from the decoded points on every data event, and the public
        /// properties likewise reflect only the most recent capture.
        /// </summary>
        private List<Point> _sigPointsList;

        /// <summary>
        /// Public getters with protected setters let subclasses replace the captured values while
        /// outside callers can only read them.
        /// </summary>
        public Point[] SignatureData
        {
            get { return this.signatureData; }
            protected set { this.signatureData = value; }
        }
        public byte[] SignatureDataRaw
        {
            get { return this.signatureDataRaw; }
            protected set { this.signatureDataRaw = value; }
        }

        public int SignatureFormat
        {
            get { return this.signatureFormat; }
            protected set { this.signatureFormat = value; }
        }



        protected SignatureCaptureSO m_SignatureCaptureSO = null;

        public RBASignatureCapture(TeliumManager mgr, DeviceImplementation impl)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _implementation = impl;
            String term = _implementation.DeviceInfo["TERM"];
           
            m_SignatureCaptureSO = new SignatureCaptureSO(mgr);
            m_SignatureCaptureSO.DataEvent += new DataEventHandler(this.DataOccurred);
            m_SignatureCaptureSO.ErrorEvent += new ErrorEventHandler(this.ErrorOccurred);
           
            Log.Info(_implementation.DeviceInfo);

            Initialize();
            Log.Info("Exit");
        }

        public override void Initialize()
        {
            Log.Info("Enter");

            m_SignatureCaptureSO.Initialize((int)RENBEREN.Device.Terminal.Telium.RBA.Service.DeviceServiceObject.DeviceServiceObjectType.SignatureCaptureSO);

            Log.Info("Exit");
        }

        public override void BeginCapture(Dictionary<string, string> data)
        {
            Log.Info("Enter");

            m_SignatureCaptureSO.BeginCapture(data);

            Log.Info("Exit");
        }

        public override void Open()
        {
            Log.Info("Enter");
            m_SignatureCaptureSO.Open();
            Log.Info("Exit");
        }

        public override void Close()
        {
            Log.Info("Enter");
            m_SignatureCaptureSO.Close();
            Log.Info("Exit");
        }

        public void ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Log.Info("Enter");

            RENBEREN.Device.Data.DeviceDataContracts.ErrorInfo errorInfo = RENBEREN.Device.Util.Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            errorInfo.errorType = e.Command;
            // CMD_GET_SIGN maps to GetVariableResponseCode. CMD_BEGIN_SIGN and every other command
            // map to SignatureResponseCode, since both remaining branches give the same string.
            errorInfo.errorCodeType = (errorInfo.errorType == DeviceImplementation.CMD_GET_SIGN) ? "GetVariableResponseCode" : (errorInfo.errorType == DeviceImplementation.CMD_BEGIN_SIGN) ? "SignatureResponseCode" : "SignatureResponseCode";
            // The device's own response code is kept only for those two commands; any other
            // command reports SdkErrorCodes.SDK_Failure instead. For example, a failed
            // CMD_BEGIN_SIGN passes e.ErrorResponseCode through, while an unrelated command does
            // not.
            errorInfo.errorResponseCode = (errorInfo.errorType == DeviceImplementation.CMD_GET_SIGN || errorInfo.errorType == DeviceImplementation.CMD_BEGIN_SIGN) ? e.ErrorResponseCode : RENBEREN.Device.Util.SdkErrorCodes.SDK_Failure;

            Dictionary<string, string> dict = RENBEREN.Device.Util.Conversion.JsonToDictionary(RENBEREN.Device.Util.Conversion.SerializeErrorInfo(errorInfo));

            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceImplementation.DEVICE_TYPE_CAPTURE_SIGNATURE, m_SignatureCaptureSO.DataType, dict);
            _implementation.RaiseDeviceEvent(sendEvent);
            Log.Info("Exit");
        }



        public void DataOccurred(object sender, DataEventArgs e)
        {
            Log.Info("Enter: | " + e.Status);

            // All three values come from the service object when the event fires, not from the
            // event arguments, and they replace those of any earlier capture.
            signatureFormat = m_SignatureCaptureSO.SignatureFormat;
            
            signatureDataRaw = m_SignatureCaptureSO.SignatureData;
            // The points come from SignatureDecoder.Decode3ByteAscii, while the undecoded bytes
            // stay in SignatureDataRaw.
            signatureData = RENBEREN.Device.Util.SignatureDecoder.Decode3ByteAscii(m_SignatureCaptureSO.SignatureData);

            // The bitmap is drawn only when a file already exists at this fixed path, and Draw is
            // given that same path as its target.
            if (File.Exists(@"C:\@files\sdk\testclient\res\SigTest.bmp"))
            {
                RENBEREN.Device.Util.SigDecoder.Load(signatureDataRaw, signatureDataRaw.Length);
                RENBEREN.Device.Util.SigDecoder.Draw(@"C:\@files\sdk\testclient\res\SigTest.bmp", ImageFormat.Bmp);
            }

            _sigPointsList = new List<Point>(signatureData);
            SigPoints sigPoints = new SigPoints { points = _sigPointsList };
            
            // DataContractJsonSerializer writes UTF-8 into the memory stream, so the bytes are
            // decoded as UTF-8 to get the JSON text placed under SignatureData.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SigPoints));
            MemoryStream stream = new MemoryStream();

            serializer.WriteObject(stream, sigPoints);
            string jsonString = Encoding.UTF8.GetString(stream.ToArray(), 0, (int)stream.Length);
            Log.Debug(jsonString);

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("SignatureData", jsonString);

            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_DATA, DeviceImplementation.DEVICE_TYPE_CAPTURE_SIGNATURE, m_SignatureCaptureSO.DataType, dict);
            _implementation.RaiseDeviceEvent(sendEvent);

            Log.Info("Exit");
        }
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(RBASignatureCapture));
    }
}
