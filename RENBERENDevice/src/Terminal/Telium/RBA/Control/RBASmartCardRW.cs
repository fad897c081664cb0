/*
 * Adapts the Telium RBA smart card reader service object to the generic smart card device and
 * turns its EMV events into string maps for the application. ProcessEMV dispatches each request to
 * the service object according to its Request value. Data events are routed by status: a general
 * EMV status goes to ProcessEMVStatus, while the partial approval and offline approval statuses go
 * to ProcessEMVData. ProcessEMVData picks one of the service object's tag sets and also lists the
 * tags that need a response. Both methods raise their map through the shared DeviceImplementation
 * as EMV messaging events, tagged with fixed POS application identifiers and the terminal's
 * application version and model.
 */
using System;
using System.Collections.Generic;
using RENBEREN.Device.Terminal.Telium.RBA.Service;
using RENBEREN.Device.Events;
using System.Threading.Tasks;
using RENBEREN.Device.Util;
using static RENBEREN.Device.Data.DeviceDataContracts;
using System.Threading;

namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    public class RBASmartCardRW : SmartCardRWDevice
    {
        #region Public Attributes, Properties, Methods and Events

        /// <summary>
        /// The EmvTags properties read the service object's tag sets on each access, so they
        /// reflect whatever that object currently holds.
        /// </summary>
        public Dictionary<String, EmvTag> EmvTags02
        {
            get { return m_SmartCardRWSO.EmvTags02; }
        }

        public Dictionary<String, EmvTag> EmvTags03
        {
            get { return m_SmartCardRWSO.EmvTags03; }
        }

        public Dictionary<String, EmvTag> EmvTags05
        {
            get { return m_SmartCardRWSO.EmvTags05; }
        }

        #endregion

        #region Private Attributes and Methods

        private DeviceImplementation _implementation;

        private TeliumManager m_TeliumManager;

        protected SmartCardRWSO m_SmartCardRWSO = null;

        private String m_amount = "";
        #endregion
   
        /// <summary>
        /// The constructor only subscribes to the service object's events. Unlike the other RBA
        /// control classes it does not call Initialize, so the service object is initialized only
        /// when a caller invokes Initialize.
        /// </summary>
        public RBASmartCardRW(TeliumManager mgr, DeviceImplementation impl)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _implementation = impl;
            m_TeliumManager = mgr;

            String term = _implementation.DeviceInfo["TERM"];
     
            m_SmartCardRWSO = new SmartCardRWSO(mgr);
            m_SmartCardRWSO.DataEvent += new DataEventHandler(this.DataOccurred);
            m_SmartCardRWSO.ErrorEvent += new ErrorEventHandler(this.ErrorOccurred);
            Log.Info("Exit");

        }

        public override void Initialize()
        {
            Log.Info("Enter");
            m_SmartCardRWSO.Initialize((int)RENBEREN.Device.Terminal.Telium.RBA.Service.DeviceServiceObject.DeviceServiceObjectType.SmartCardRWSO);
            
            Log.Info("Exit");
        }

        /// <summary>
        /// SmartCardRW reader error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Log.Info("Enter");

            RENBEREN.Device.Data.DeviceDataContracts.ErrorInfo errorInfo = RENBEREN.Device.Util.Conversion.ConvertJsonToErrorInfo("{\"errorType\":\"0\",\"errorCodeType\":\"0\",\"errorResponseCode\":\"0\",\"errorDescription\":\"\"}");
            errorInfo.errorType = e.Command;
            errorInfo.errorCodeType = "EMVTransactionResponseCode";
            errorInfo.errorResponseCode = e.ErrorResponseCode;

            Dictionary<string, string> dict = RENBEREN.Device.Util.Conversion.JsonToDictionary(RENBEREN.Device.Util.Conversion.SerializeErrorInfo(errorInfo));

            // The error event is tagged with the failing command as its data type, as in the card
            // reader control, and its code type names the EMV transaction response set.
            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_ERROR, DeviceImplementation.DEVICE_TYPE_EMV_MESSAGING, e.Command, dict);
            _implementation.RaiseDeviceEvent(sendEvent);
            Log.Info("Exit");
        }

        /// <summary>
        /// SmartCardRW status and EMV data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataOccurred(object sender, DataEventArgs e)
        {
            Log.Info("Enter: | " + e.Status);
            // Statuses other than EMV status and the four approval statuses below are logged and
            // dropped.
            if (e != null && e.Status == DeviceImplementation.EMV_Status)
            {
                ProcessEMVStatus(sender, e);
            }
            else if ((e != null && e.Status == DeviceImplementation.EMV_Partial_Approval_OCS_Processed) 
                || (e.Status == DeviceImplementation.EMV_Partial_Approval_HCS_Processed)
                || (e.Status == DeviceImplementation.EMV_Partial_Approval_HCS_ExternAuth)
                || (e.Status == DeviceImplementation.EMV_Offline_Approval))
            {
                ProcessEMVData(sender, e);
            }
            else
            {
                Log.Info("DataEvent not handled!");
            }
            Log.Info("Exit");
        }

        

       private void ProcessEMVStatus(object sender, DataEventArgs e)
        {
            Log.Info("Enter.");
            // Nothing is raised unless the service object holds a status model for this event.
            if (e.Status == DeviceImplementation.EMV_Status && m_SmartCardRWSO.EmvStatusModel != null)
            {
                // EMVSuspendFlow runs on a long-running task so this event handler returns without
                // waiting for it. The status map below is raised either way.
                if (m_SmartCardRWSO.EmvStatusModel.emvFlowSuspended.Equals('1'))
                    Task.Factory.StartNew(() => m_SmartCardRWSO.EMVSuspendFlow(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                Dictionary<string, string> EmvDataValueMap = new Dictionary<string, string>();
                EmvDataValueMap.Add("DataSubType", e.Status.ToString());
                EmvDataValueMap.Add("posAppName", "RENBEREN_SDK_1");
                EmvDataValueMap.Add("posAppVersion", "010101");
                EmvDataValueMap.Add("terminalAppName", "INGNAR_RBA");
                EmvDataValueMap.Add("terminalAppVersion", _implementation.DeviceInfo["APP_VER"]);
                EmvDataValueMap.Add("emvReader", _implementation.DeviceInfo["TERM"]);

                EmvDataValueMap.Add("EmvFlowSuspended", m_SmartCardRWSO.EmvStatusModel.emvFlowSuspended.ToString());

                

                DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_DATA, DeviceImplementation.DEVICE_TYPE_EMV_MESSAGING, m_SmartCardRWSO.DataType, EmvDataValueMap);
                _implementation.RaiseDeviceEvent(sendEvent);
            }
            else
            {
                Log.Info("EMV Status Event not processed");
            }
            Log.Info("Exit");

        }

        /// <summary>
        /// Chooses a tag set by status and builds the list of tags that need a response.
        /// </summary>
        private void ProcessEMVData(object sender, DataEventArgs e)
        {
            Log.Info("Enter.");

            // emvTags defaults to an empty map, which is what EMVTagsToDictionary receives if no
            // status branch matches. emvTagsPriorApproval is a copy of EmvTags02, or null when
            // that set is absent.
            Dictionary<String, EmvTag> emvTags = new Dictionary<String, EmvTag>();
            List<RENBEREN.Device.Data.DeviceDataContracts.EMVTag> tagslist = new List<RENBEREN.Device.Data.DeviceDataContracts.EMVTag>();
            Dictionary<String, EmvTag> emvTagsPriorApproval = null;
            if (m_SmartCardRWSO.EmvTags02 != null)
            {
                emvTagsPriorApproval = new Dictionary<String, EmvTag>(m_SmartCardRWSO.EmvTags02);
            }

            if (e.Status == DeviceImplementation.EMV_Partial_Approval_OCS_Processed)
            {
                //taking emvTags02 (full transaction tags since once transaction is OCS Processed there is no card involved.)
                emvTags = new Dictionary<String, EmvTag>(m_SmartCardRWSO.EmvTags02);

                // For OCS processing the response list comes from the full EmvTags02 set minus the
                // excluded keys, and the same set also feeds the returned map.
                foreach (KeyValuePair<String, EmvTag> emvTag in emvTagsPriorApproval)
                {
                    if (!emvTag.Key.Equals("9001") && !emvTag.Key.Equals("9000") && !emvTag.Key.Equals("100E") && !emvTag.Key.Equals("1005") && !emvTag.Key.Equals("FF21") && !emvTag.Key.Equals("99"))
                    {
                        tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Value.Tag, length = emvTag.Value.Length, value = emvTag.Value.Value });
                    }
                }
            }
            else if (e.Status == DeviceImplementation.EMV_Partial_Approval_HCS_Processed)
            {
                //start with emvTagsPriorApproval based on emvTags02
                if(emvTagsPriorApproval!= null && emvTagsPriorApproval.ContainsKey("5F24"))
                {
                   // Tag 5F24 from the earlier EmvTags02 set goes first in the response list,
                   // ahead of any tags from EmvTags03.
                   EmvTag emvTag = emvTagsPriorApproval["5F24"];
                   tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Tag, length = emvTag.Length, value = emvTag.Value });
                }

                //taking emvTags03 , EMVTransaction tags that occurr after HostAuth. 
                emvTags = new Dictionary<String, EmvTag>(m_SmartCardRWSO.EmvTags03);

                // Here the returned map holds only EmvTags03, while the response list mixes 5F24
                // from EmvTags02 with the EmvTags03 tags that pass the same exclusion filter.
                foreach (KeyValuePair<String, EmvTag> emvTag in emvTags)
                {
                    if (!emvTag.Key.Equals("9001") && !emvTag.Key.Equals("9000") && !emvTag.Key.Equals("100E") && !emvTag.Key.Equals("1005") && !emvTag.Key.Equals("FF21") && !emvTag.Key.Equals("99"))
                    {
                        tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Value.Tag, length = emvTag.Value.Length, value = emvTag.Value.Value });
                    }
                }
            }
            else if (e.Status == DeviceImplementation.EMV_Partial_Approval_HCS_ExternAuth) // For C2
            {
                //start with emvTagsPriorApproval based on emvTags02
                if (emvTagsPriorApproval != null && emvTagsPriorApproval.ContainsKey("5F24"))
                {
                    EmvTag emvTag = emvTagsPriorApproval["5F24"];
                    tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Tag, length = emvTag.Length, value = emvTag.Value });
                }

                //taking emvTags05 , EMVTransaction tags that occurr after HostAuth. 
                emvTags = new Dictionary<String, EmvTag>(m_SmartCardRWSO.EmvTags05);

                foreach (KeyValuePair<String, EmvTag> emvTag in emvTags)
                {
                    // This branch excludes a different key set from the other HCS branch: 99 is
                    // kept, while 1010, 1003 and 1002 are also dropped.
                    if (!emvTag.Key.Equals("9001") && !emvTag.Key.Equals("9000") && !emvTag.Key.Equals("100E") && !emvTag.Key.Equals("1005") && !emvTag.Key.Equals("FF21") && !emvTag.Key.Equals("1010") && !emvTag.Key.Equals("1003") && !emvTag.Key.Equals("1002"))
                    {
                        tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Value.Tag, length = emvTag.Value.Length, value = emvTag.Value.Value });
                    }
                }
            }
            else if (e.Status == DeviceImplementation.EMV_Offline_Approval)
            {
                // For offline approval, every EmvTags07 tag enters the response list without
                // filtering.
                emvTags = new Dictionary<String, EmvTag>(m_SmartCardRWSO.EmvTags07);

                foreach (KeyValuePair<String, EmvTag> emvTag in emvTags)
                {
                    tagslist.Add(new RENBEREN.Device.Data.DeviceDataContracts.EMVTag() { tag = emvTag.Value.Tag, length = emvTag.Value.Length, value = emvTag.Value.Value });
                }
            }

            // The fixed keys are added after conversion, so Dictionary.Add throws
            // ArgumentException if the converter's map already contains any of them.
            Dictionary<string, string> dataValueMap = RENBEREN.Device.Util.Conversion.EMVTagsToDictionary(emvTags, e.Status);
            // DataSubType records which approval status produced the map, alongside the tag values
            // the converter added for it.
            dataValueMap.Add("DataSubType", e.Status.ToString());
            dataValueMap.Add("posAppName", "RENBEREN_SDK_1");
            dataValueMap.Add("posAppVersion", "010101");
            dataValueMap.Add("terminalAppName", "INGNAR_RBA");
            dataValueMap.Add("terminalAppVersion", _implementation.DeviceInfo["APP_VER"]);
            dataValueMap.Add("emvReader", _implementation.DeviceInfo["TERM"]);

            // The list is included only when it has two or more entries. For example, under HCS
            // processing with 5F24 present and EmvTags03 holding only 9000, the list has one entry
            // and tagsList is left out. If EmvTags03 also held 95, the list would have two entries
            // and would be serialized.
            if (tagslist.Count > 1)//Adding only tags requiring adk response.
            {
                string tagslistString = RENBEREN.Device.Util.Conversion.SerializeEmvTagsList(tagslist);
                dataValueMap.Add("tagsList", tagslistString);
            }

            DeviceEventArgs sendEvent = new DeviceEventArgs(DeviceEvents.DEVICE_EVENT_DATA, DeviceImplementation.DEVICE_TYPE_EMV_MESSAGING, m_SmartCardRWSO.DataType, dataValueMap);
            _implementation.RaiseDeviceEvent(sendEvent);

            Log.Info("Exit");
        }

        



     
        /// <summary>
        /// The Request key must be present, because the Dictionary indexer throws
        /// KeyNotFoundException otherwise. Values are matched case-sensitively, so "initiateEMV"
        /// falls through to the unknown-request log.
        /// </summary>
        public override void ProcessEMV(Dictionary<String, String> data)
        {
            Log.Info("Enter");

            if (data["Request"].Equals("InitiateEMV"))
            {
                // InitiateEMV, RequestEMV, ConfirmEMV and ResetEMV each hand the whole request map
                // to the matching service object method.
                m_SmartCardRWSO.InitiateEMV(data);
            }
            else if (data["Request"].Equals("RequestEMV"))
            {
                m_SmartCardRWSO.RequestEMV(data);
            }
            else if (data["Request"].Equals("ConfirmEMV"))
            {
                m_SmartCardRWSO.ConfirmEMV(data);
            }
            else if (data["Request"].Equals("ResetEMV"))
            {
                m_SmartCardRWSO.ResetEMV(data);
            }
            else if (data["Request"].Equals("ConfigEMV"))
            {
                //For local tests
                if (data.ContainsKey("USDBTAID") && data.ContainsKey("CVMBypass"))
                {
                    // ConfigEMV acts only when both USDBTAID and CVMBypass are supplied; otherwise
                    // it does nothing and logs nothing.
                    String usdbtaid = data["USDBTAID"];
                    // Only the exact text True enables the bypass; "true" or "1" give false.
                    bool cvmBypass = data["CVMBypass"].Equals("True") ? true : false;
                    m_SmartCardRWSO.ProcessUSCDBTAID(usdbtaid, cvmBypass);
                }
            }
            else
            {
                Log.Info("Unknown Request");
            }
            Log.Info("Exit");
        }
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(RBASmartCardRW));
    }
}
