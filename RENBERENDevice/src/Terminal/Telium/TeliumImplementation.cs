/*
 * Connects a terminal driven through a TeliumManager to the generic pin pad base, and defines
 * XML-serializable configuration classes for devices, data-type parameters, and application IDs
 * with their tags and public keys. Detection waits briefly, initializes the manager, reads the
 * device info dictionary and records presence. Only then does the base class build the sub-devices
 * through the Create overrides, each of which registers a capability string. The request handlers
 * check those capability strings before forwarding a request to the matching device object. On USB
 * removal the capabilities are cleared, the terminal is marked offline and an error event is
 * raised on a separate thread; on insertion detection reruns and the capabilities are restored.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;

using log4net;

using static RENBEREN.Device.Data.DeviceDataContracts;
using RENBEREN.Device.Events;
using RENBEREN.Device.Terminal.Telium.RBA;
using RENBEREN.Device.Terminal.Telium.RBA.Control;
using RENBEREN.Device.Data;
using RENBEREN.Device.Util;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium
{
    /// <summary>
    /// Root element of the configuration document. Each array is wrapped in the element named by
    /// its XmlArray attribute, and its items are named after their type because no XmlArrayItem is
    /// given.
    /// </summary>
    [XmlRoot("CFGDM", Namespace = "http://www.cpandl.com", IsNullable = false)]
    public class CfgDM
    {
        [System.Xml.Serialization.XmlArray("Implementation")]
        public Device[] Device;

        [XmlArray("DATs")]
        public DAT[] DATs;

        [XmlArray("RIDs")]
        public RID[] RIDs;
    }

    /// <summary>
    /// One implementation entry. Name is an attribute and the other fields map to child elements of
    /// the same name; a missing BadSwipes element leaves it at zero.
    /// </summary>
    public class Device
    {
        [XmlAttribute]
        public string Name;

        /// <summary>
        /// IsNullable = false makes the serializer omit the DataPackage element when the field is
        /// null, instead of writing a nil element.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public string DataPackage;
        public string DPLocation;
        public string EmvCfg;
        public string ClessCfg;
        public int BadSwipes;
        public string BadSwipePrompt;
        public string BadSwipeReaders;
    }

    /// <summary>
    /// Parameter set for one data type. DataType is an attribute, while Services and the Parms
    /// array are child elements.
    /// </summary>
    public class DAT
    {
        [XmlAttribute]
        public int DataType;
        public int Services;

        public Parm[] Parms;
    }

    [XmlRoot(ElementName = "parm")]
    public class Parm
    {
        /// <summary>
        /// A parm carries a numeric id attribute, a type attribute and its value as element text.
        /// An id that is not an integer makes deserialization throw.
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public int id { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string type { get; set; }
        [XmlText]
        public string text { get; set; }
    }

    /// <summary>
    /// Groups applications and public keys under one identifier, with Label and Issuer as
    /// attributes and AIDS and CAPKs as wrapped arrays.
    /// </summary>
    public class RID
    {
        [XmlAttribute]
        public string Label;
        [XmlAttribute]
        public string Issuer;

        public AID[] AIDS;

        public CAPK[] CAPKs;
    }

    public class AID
    {
        [XmlAttribute]
        public string AppId;

        public Tag[] Tags;
    }

    [XmlRoot(ElementName = "tag")]
    public class Tag
    {
        /// <summary>
        /// id and len stay strings, so no numeric check happens at load time, and the tag value is
        /// kept as raw element text.
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public string id { get; set; }
        [XmlAttribute(AttributeName = "len")]
        public string len { get; set; }
        [XmlText]
        public string text { get; set; }
    }

    [XmlRoot(ElementName = "capk")]
    public class CAPK
    {
        /// <summary>
        /// Public key entry. Every field comes from an attribute except Modulus, which is the
        /// element text; KeyLength and Type must parse as integers or deserialization throws.
        /// </summary>
        [XmlAttribute(AttributeName = "Exponent")]
        public string Exponent { get; set; }
        [XmlAttribute(AttributeName = "RIDIndex")]
        public String RIDIndex { get; set; }
        [XmlAttribute(AttributeName = "KeyLength")]
        public int KeyLength { get; set; }
        [XmlAttribute(AttributeName = "Type")]
        public int Type { get; set; }
        [XmlAttribute(AttributeName = "ExpDate")]
        public String ExpDate { get; set; }
        [XmlAttribute(AttributeName = "SHA1")]
        public String SHA1 { get; set; }
        [XmlText]
        public string Modulus { get; set; }
    }

    /// <summary>
    /// Gateway device implementation
    /// </summary>
    public class TeliumImplementation : PinPadImplementation
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TeliumImplementation));

        #region Private Data
        /// <summary>
        /// One manager instance is passed to every sub-device created below, so they all share it.
        /// Close disposes it.
        /// </summary>
        private TeliumManager m_TeliumManager;

        #endregion Private Data

        /// <summary>
        /// TeliumImplementation constructor.
        /// </summary>
        public TeliumImplementation() : base()
        {
            XmlConfigurator.Configure();
            m_TeliumManager = new TeliumManager();
            Log.Info("Enter");
        }

        /// <summary>
        /// Get or set device info
        /// </summary>
        public override Dictionary<string, string> DeviceInfo { get; set; }

        /// <summary>
        /// Status comes straight from the manager; nothing here checks presence or the online flag
        /// first.
        /// </summary>
        public override Dictionary<string, string> TerminalStatus()
        {
            Log.Info("Enter");
            return m_TeliumManager.TerminalStatus();
        }

        protected override void detect()
        {
            Log.Info("Enter");
            //sleep for 500 msec because usb initialization takes a while...
            Thread.Sleep(500);
            // The manager is re-initialized on every pass, so Present and Info reflect the
            // terminal as it is now. This matters when detect reruns after a USB insert.
            m_TeliumManager.Initialize("INGNAR");

            bool isPresent = m_TeliumManager.Present;

            if (isPresent)
            {
                m_TeliumManager.UpdateDevice();

                // DeviceInfo is replaced only when the terminal is present, so an absent terminal
                // keeps the dictionary from the last successful pass. CreateSignatureCaptureDevice
                // reads its TERM entry.
                DeviceInfo = RBA.MessageParser.ParseDeviceInfo(m_TeliumManager.Info);
            
            }
            // Presence must be recorded before base.detect, which checks IsPresent to decide
            // whether to build the devices.
            SetPresent(isPresent);
            base.detect();
            // The initialized flag is set after the base pass finishes, whether or not a terminal
            // was found.
            _isInitialized = true;
            Log.Info("Exit");
        }

        #region Protected Methods
        /// <summary>
        /// Create Display device.
        /// </summary>
        /// <returns></returns>
        protected override Display CreateDisplay()
        {
            Log.Info("Enter. Return new RBADisplay");
            // Each factory registers a capability string. The request handlers check the identical
            // text, and ProcessUsbEvent uses it when removing or restoring the capability.
            SetDeviceCapability("Capability_Display");
            return new RBADisplay(m_TeliumManager, this);
        }


        /// <summary>
        /// Create Magnetic Stripe Reader device.
        /// </summary>
        /// <returns></returns>
        protected override MSRDevice CreateMSRDevice()
        {
            Log.Info("Enter. Return new RBAMSR");
            SetDeviceCapability("Capability_MSR");
            return new RBAMSR(m_TeliumManager, this);
        }


        /// <summary>
        /// Create Smart Card Reader Writer device.
        /// </summary>
        /// <returns></returns>
        protected override SmartCardRWDevice CreateSmartCardRWDevice()
        {
            Log.Info("Enter. Return new RBASCRW");
            SetDeviceCapability("Capability_SCRW");
            return new RBASmartCardRW(m_TeliumManager, this);
        }


        /// <summary>
        /// Create PIN Pad device.
        /// </summary>
        /// <returns></returns>
        protected override PINPadDevice CreatePINPadDevice()
        {
            Log.Info("Enter. Return new RBAPINPad");
            // This capability text must match, character for character, the one checked in
            // ProcessPINPadRequest and set or removed in ProcessUsbEvent.
            SetDeviceCapability("Capabiltiy_PINPad");
            return new RBAPINPad(m_TeliumManager, this);
        }

        /// <summary>
        /// Create Signature Capture device.
        /// </summary>
        /// <returns></returns>
        protected override SignatureCaptureDevice CreateSignatureCaptureDevice()
        {
            // DeviceInfo must already hold a TERM entry, which detect provides before the base
            // builds the devices. The substring test is case-sensitive: a TERM containing "iSC250"
            // yields a capture device and the capability, while any other value returns null and
            // leaves the capability unset.
            if (DeviceInfo["TERM"].IndexOf("iSC250") != -1)
			{
                Log.Info("Enter. Return new RBASignatureCapture");
                SetDeviceCapability("Capability_SigCap");
                return new RBASignatureCapture(m_TeliumManager, this);
			}
			else
			{
                Log.Info("Enter. Device not capable of signature capture");
                return null;
			}
        }

        #endregion Protected Methods

        #region Process Events and Create Devices
        
        /// <summary>
        /// Only an "EnableCardReaders" request reaches the reader; other requests and null data are
        /// logged and ignored.
        /// </summary>
        protected override void ProcessMSRRequest(string actionName, Dictionary<string,string> data)
        {
            Log.Info("Enter");
            if (!IsDeviceCapable("Capability_MSR"))
            {
                Log.Info("Exit. Device is not MSR capable");
                return;
            }
            else if (data != null && 
                     data.ContainsKey("Request")  &&
                     data["Request"].Equals("EnableCardReaders"))
            {
                // Adding delay since the card inserted event is received too fast otherwise
                Thread.Sleep(200);
                m_MSRDevice.Enable(data);
            }
            else
            {
                Log.Info("Request not processed. Data is null and/or missing Request parameter");
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// Once the capability is present, any data, including null, is passed to the smart card
        /// reader; the request type is not checked here.
        /// </summary>
        protected override void ProcessEMVRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter");
            if (!IsDeviceCapable("Capability_SCRW"))
            {
                Log.Info("Exit. Device is not EMV capable >");
                return;
            }
            else
            {
                m_SmartCardRWDevice.ProcessEMV(data);
            }
            Log.Info("Exit");
        }


        protected override void ProcessSignatureCaptureRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter");
            // Unlike the other handlers, a missing capability here is reported back through an
            // error event rather than only logged.
            if (!IsDeviceCapable("Capability_SigCap"))
            {
                Log.Info("Exit. Device is not Signature Capture capable >");
                // Starts from a zeroed JSON template so every field exists, overwrites three of
                // them, then round-trips through JSON to get the string dictionary the event
                // carries.
                ErrorInfo info = Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
                info.errorType = DeviceConst.DATA_TYPE_SIG_CAP;
                info.errorCodeType = "GetVariableResponseCode";
                info.errorResponseCode = 9;
                Dictionary<string, string> infoDictionary = Conversion.JsonToDictionary(Conversion.SerializeErrorInfo(info));
                DeviceEventArgs eventArgs = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceConst.DEVICE_SIGCAP, DeviceConst.DATA_TYPE_SIG_CAP, infoDictionary);
                RaiseDeviceEvent(eventArgs);
                return;
            }
            else
            {
                // Only an "EnableSignatureCapture" request starts capture; anything else passes
                // without a log entry.
                if (data != null &&
                    data.ContainsKey("Request") &&
                    data["Request"].Equals("EnableSignatureCapture"))
                {
                    m_SignatureCaptureDevice.BeginCapture(data);
                }
            }
            Log.Info("Exit");
        }

        protected override void ProcessPINPadRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter");
            if (!IsDeviceCapable("Capabiltiy_PINPad"))
            {
                Log.Info("Exit. Device is not  PIN capable >");
                return;
            }
            else
            {
                // Only "EnablePINEntry" is forwarded; other requests and null data are ignored.
                if (data != null &&
                    data.ContainsKey("Request") &&
                    data["Request"].Equals("EnablePINEntry"))
                {
                    m_PINPadDevice.EnablePINEntry(data);
                }
            }
            Log.Info("Exit");
        }

        protected override  void ProcessDisplayRequest(string actionName, Dictionary<string, string> data)
        {
            Log.Info("Enter");
            if(!IsDeviceCapable("Capability_Display"))
            {
                Log.Info("Exit. Device is not Display capable >");
                return;
            }
            else
            {
                if (data != null &&
                    data.ContainsKey("Request"))
                {
                    // Only "DisplayForm" drives the display. The other listed requests, and any
                    // unknown value, fall through and do nothing.
                    switch (data["Request"])
                    {
                        case "DisplayForm":
                            m_Display.EnableDisplay(data);
                            break;

                        case "ConfigWrite":
                        case "ConfigRead":
                        case "EnableAlphanumericEntry":
                        case "EnableNumericEntry":
                            break;
                    }
                }
            }
            Log.Info("Exit");
        }
        
        /// <summary>
        /// Pass event to processing method group.
        /// </summary>
        /// <param name="data"></param>
        protected override void ProcessSystemEvent(Dictionary<string, string> data)
        {
            // Only RequestType "UsbEvent" is routed; other system events are dropped. This check
            // also guarantees the RequestType key that ProcessUsbEvent indexes directly.
            if (data != null && data.ContainsKey("RequestType") && data["RequestType"].Equals("UsbEvent"))
            {
                ProcessUsbEvent(data);
            }
        }

        protected override void ProcessUsbEvent(Dictionary<string, string> data)
        {
            Log.Info("Enter");
            // Message decides between removal and insertion. The UsbEvent entry decides whether
            // signature capture is affected, and it must be present or the indexer throws. A
            // message with neither marker does nothing.
            if (data["RequestType"].Equals("UsbEvent") &&
                data.ContainsKey("Message") &&
               (data["Message"].IndexOf("_USBREMOVED")) != -1)
            {
                // Removal is handled once per online period; a second removal event while offline
                // changes nothing.
                if (IsOnline())
                {
                    RemoveDeviceCapability("Capability_Display");
                    RemoveDeviceCapability("Capability_MSR");
                    RemoveDeviceCapability("Capability_SCRW");
                    RemoveDeviceCapability("Capabiltiy_PINPad");
                    if (data["UsbEvent"].IndexOf("ISC250_USBREMOVED") != -1)
                        RemoveDeviceCapability("Capability_SigCap");
                    // Going offline makes ProcessAction drop everything but UsbEvent, and lets the
                    // next initializeDevices call re-initialize the devices instead of returning
                    // early.
                    SetOnline(false);
                    // Dictionary.Add throws if the caller's data already has this key. The same
                    // dictionary object is then handed to the event thread.
                    data.Add("ErrorDescription", data["UsbEvent"]);
                    // The error event is raised on its own thread, which is not joined, so this
                    // handler returns without waiting for the handler close or event delivery.
                    Thread thread = new Thread(new ParameterizedThreadStart(fireUsbDisconnectEvent));
                    // The thread name includes the milliseconds elapsed since the parsed epoch
                    // string, so it varies with the current time.
                    thread.Name = "UsbDetect Event " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                    thread.Start(data);
                }
            }
            else if (data["RequestType"].Equals("UsbEvent") &&
                     data.ContainsKey("Message") &&
                     (data["Message"].IndexOf("_USBINSERTED")) != -1)
            {

                Log.Info("Usb inserted");
                // Blocks the calling thread for forty seconds. detect then runs synchronously
                // here, not on a new thread as in Initialize.
                Thread.Sleep(40000);
                detect();
                // Capabilities are restored here because the device fields survive removal, so
                // initializeDevices re-initializes them instead of calling the Create methods that
                // register capabilities. Only a signature device that was left null is rebuilt
                // through its factory.
                if(IsOnline())
                { 
                    SetDeviceCapability("Capability_Display");
                    SetDeviceCapability("Capability_MSR");
                    SetDeviceCapability("Capability_SCRW");
                    SetDeviceCapability("Capabiltiy_PINPad");
                    if(data["UsbEvent"].IndexOf("ISC250_USBINSERTED") != -1)
                        SetDeviceCapability("Capability_SigCap");
                }
                Log.Info("called detect() after usb insert event.");
            }
            Log.Info("Exit");
        }

        private void fireUsbDisconnectEvent(object obj)
        {
            Log.Info("Enter");
            m_TeliumManager.MessageHandler.Close();
            // Builds the payload the same way as the signature capture error: a zeroed template,
            // the system code type with response code 1, then the description taken from the event
            // data.
            ErrorInfo info = Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            info.errorType = 0;
            info.errorCodeType = "SystemResponseCode";
            info.errorResponseCode = 1;
            Dictionary<string, string> infoDictionary = Conversion.JsonToDictionary(Conversion.SerializeErrorInfo(info));
            // The description ProcessUsbEvent added to the data goes along with the event.
            infoDictionary.Add(DeviceConst.ERROR_DESCRIPTION, ((Dictionary<string, string>)obj)[DeviceConst.ERROR_DESCRIPTION]);
            DeviceEventArgs eventArgs = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceConst.SYSTEM, DeviceConst.DATA_TYPE_SYSTEM, infoDictionary);
            RaiseDeviceEvent(eventArgs);
            Log.Info("Exit");
        }

        private void fireUsbConnectEvent(object obj)
        {
            Log.Info("Enter");
            m_TeliumManager.MessageHandler.Close();
            DeviceEventArgs eventArgs = new DeviceEventArgs(
                DeviceEvents.DEVICE_EVENT_ERROR,
                DeviceConst.SYSTEM,
                DeviceConst.DATA_TYPE_SYSTEM,
                obj as Dictionary<string, string>);
            RaiseDeviceEvent(eventArgs);
            Log.Info("Exit");
        }

        public override void Close()
        {
            m_TeliumManager.Dispose();
            base.Close();

        }
        #endregion
    }

    #region Public Classes
    /// <summary>
    /// Telium Implementation constants.
    /// </summary>
    public abstract class TeliumImplementationConst
    {
        public const int PADTYPE_IPP320 = 1;
        public const int PADTYPE_ISC250 = 2;
    }
    #endregion Public Classes
}
