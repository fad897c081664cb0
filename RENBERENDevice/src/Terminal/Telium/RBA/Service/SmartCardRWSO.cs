/*
 * Runs the chip-card EMV flow on the Telium terminal. Public methods send EMV commands through the
 * message handler in fixed orders, and the EMVData callback turns each terminal reply into stored
 * state plus a data or error event. Results are kept per sub command: a status model, and tag JSON
 * with parsed tag dictionaries for EMV_TRACK2_EQUIV, EMV_AUTHREQ, EMV_CONFIRM_RESP and
 * EMV_USCDBTAID. Listeners read the property matching the sub command named in the data event. A
 * US debit AID reply either becomes a data event, which the caller answers through
 * ProcessUSCDBTAID, or is answered at once with a CVM bypass packet.
 */
using RENBEREN.Device.Data;
using RENBEREN.Device.Events;
using System.Collections.Generic;
using RENBEREN.Device.Util;
using System.Text;
using log4net;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public class SmartCardRWSO : BaseSO
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SmartCardRWSO));

        public SmartCardRWSO()
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("SmartCardRWSO : " + GetHashCode());
            Log.Info("Exit");
        }

        public SmartCardRWSO(TeliumManager mgr) : base(mgr)
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            //Set up listener for incoming card insertion event.
            mgr.MessageHandler.EMVData += EMVData;
            Log.Info("SmartCardRWSO : " + GetHashCode());
            Log.Info("Exit");
        }

        private int _dataType;
        private EMVStatusDataModel emvStatusModel = null;
        private string _emvTags02json = null;
        /// <summary>
        /// Raw ASCII text of the last reply for each sub command. It is set even when parsing that
        /// text then fails.
        /// </summary>
        private string _emvTags03json = null;
        private string _emvTags05json = null;
        private string _emvTags07json = null;
        /// <summary>
        /// Each dictionary is a copy of a parsed tag list and is replaced only when parsing
        /// succeeds.
        /// </summary>
        private Dictionary<string, EmvTag> _emvTags02 = null;
        private Dictionary<string, EmvTag> _emvTags03 = null;
        private Dictionary<string, EmvTag> _emvTags05 = null;
        private Dictionary<string, EmvTag> _emvTags07 = null;
        private int _emvStatus = 0;    
        
        public int DataType
        {
            get { return _dataType; }
        }

        public string EmvTags02json
        {
            get { return _emvTags02json; }
        }

        public string EmvTags03json
        {
            get { return _emvTags03json; }
        }

        public string EmvTags05json
        {
            get { return _emvTags05json; }
        }

        public EMVStatusDataModel EmvStatusModel
        {
            get { return emvStatusModel; }
        }



        public Dictionary<string, EmvTag> EmvTags02
        {
            get { return _emvTags02; }
        }

        public Dictionary<string, EmvTag> EmvTags03
        {
            get { return _emvTags03; }
        }

        public Dictionary<string, EmvTag> EmvTags05
        {
            get { return _emvTags05; }
        }

        public Dictionary<string, EmvTag> EmvTags07
        {
            get { return _emvTags07; }
        }

        public int EmvStatus
        {
            get { return _emvStatus; }
        }

        public override void Initialize(int device)
        {
            Log.Info("Enter");
            Log.Info("SmartCardRWSO : " + GetHashCode());
            // Remove-then-add keeps one EMVData subscription alongside the one the constructor
            // added.
            _teliumManager.MessageHandler.EMVData -= EMVData;
            _teliumManager.MessageHandler.EMVData += EMVData;

            Log.Info("Exit");
        }

        public override void Open()
        {
            Log.Info("Enter");
            base.Open();
            Log.Info("Exit");
        }

        public override void Close()
        {
            Log.Info("Enter");
            base.Close();
            Log.Info("Exit");
        }

        private void EMVData(object sender, EMVDataEventArgs e)
        {
            Log.Info("Enter");
            bool parsingError = false;
            // Set before any branch, so even replies that end in an error update DataType to the
            // reply's command.
            _dataType = e.Command;

            // A reply without data is always an error. Response codes 990 and 991 get the removed
            // and inserted texts, and any other code gets the damaged-card text. This branch
            // reports e.Command, while the later error branches report e.SubCommand.
            if (e.Data == null)
            {
                string description = "Damaged or invalid card";
                if (e != null)
                {
                    if (e.ResponseCode == 990)
                        description = "EMV card removed";
                    else if (e.ResponseCode == 991)
                        description = "EMV card inserted";
                }
                OnErrorEvent(new ErrorEventArgs((e == null)?0:e.Command, e.ResponseCode, description));
            }

            else if (e.ResponseCode == 0)
            {
                if (e.SubCommand == DeviceConst.EMV_FLOW_STATUS_DATA)
                {
                    // Status data is parsed into EmvStatusModel, and the data event carries the
                    // sub command as its value.
                    emvStatusModel = Conversion.ParseEMVStatusObj(e.Data);
                    OnDataEvent(new DataEventArgs(e.SubCommand));
                }
                else if (e.SubCommand == DeviceConst.EMV_TRACK2_EQUIV)
                {
                    // The JSON text is stored before parsing. After a failed parse, EmvTags02json
                    // holds the new text while EmvTags02 still holds the last good list, and no
                    // event fires. The auth-request and confirm branches behave the same way.
                    _emvTags02json = Encoding.ASCII.GetString(e.Data);

                    Dictionary<string, EmvTag> rtnDictionary = MessageParser.ParseEMVTagsList(Encoding.ASCII.GetString(e.Data));
                    if (null != rtnDictionary)
                    {
                        // Copying the parsed list keeps EmvTags02 separate from the dictionary the
                        // parser returned.
                        _emvTags02 = new Dictionary<string, EmvTag>(rtnDictionary);
                        OnDataEvent(new DataEventArgs(e.SubCommand));
                    }
                    else
                    {
                        Log.Info("Error building tags list");
                        parsingError = true;
                    }
                }
                else if (e.SubCommand == DeviceConst.EMV_AUTHREQ)
                {
                    _emvTags03json = Encoding.ASCII.GetString(e.Data);

                    Dictionary<string, EmvTag> rtnDictionary = MessageParser.ParseEMVTagsList(Encoding.ASCII.GetString(e.Data));
                    if (null != rtnDictionary)
                    {
                        _emvTags03 = new Dictionary<string, EmvTag>(rtnDictionary);
                        OnDataEvent(new DataEventArgs(e.SubCommand));
                    }
                    else
                    {
                        Log.Info("Error building tags list");
                        parsingError = true;
                    }     
                }
                else if (e.SubCommand == DeviceConst.EMV_CONFIRM_RESP)
                {
                    _emvTags05json = Encoding.ASCII.GetString(e.Data);

                    Dictionary<string, EmvTag> rtnDictionary = MessageParser.ParseEMVTagsList(Encoding.ASCII.GetString(e.Data));
                    if (null != rtnDictionary)
                    {
                        _emvTags05 = new Dictionary<string, EmvTag>(rtnDictionary);
                        OnDataEvent(new DataEventArgs(e.SubCommand));
                    }
                    else
                    {
                        Log.Info("Error building tags list");
                        parsingError = true;
                    }
                
                    // OFFLINE is sent after every confirm response, whether or not its tags
                    // parsed.
                    TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.OFFLINE);
                }
                else if (e.SubCommand == DeviceConst.EMV_USCDBTAID)
                {
                    // Sub command 7 keeps its JSON apart, so EmvTags05json still holds sub command 5's.
                    _emvTags07json = Encoding.ASCII.GetString(e.Data);

                    Dictionary<string, EmvTag> rtnDictionary = MessageParser.ParseEMVTagsList(Encoding.ASCII.GetString(e.Data));
                    if (null != rtnDictionary)
                    {
                        _emvTags07 = new Dictionary<string, EmvTag>(rtnDictionary);
                        bool isDebitAID = false;
                        string aid = "";
                        // Dictionary keys are unique, so at most one entry matches 84. If none
                        // matches, aid stays empty and isDebitAID stays false.
                        foreach (KeyValuePair<string, EmvTag> kvp in _emvTags07)
                        {
                            if (kvp.Key.Equals("84"))
                            {
                                aid = kvp.Value.Value;
                                isDebitAID = Conversion.IsUsDebitAid(aid);
                            }                                
                        }

                        // A debit AID goes to listeners, who answer through ProcessUSCDBTAID. Any
                        // other AID, including an empty one, gets the CVM bypass packet at once
                        // with no event.
                        if (isDebitAID)
                        {
                            OnDataEvent(new DataEventArgs(e.SubCommand));
                        }
                        else
                        {
                            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildCvmBypassPacket(aid));
                        }
                        
                    }
                    else
                    {
                        Log.Info("Error building tags list");
                        parsingError = true;
                    }
                }
                else
                {
                    // An unknown sub command with response code 0 raises no event.
                    Log.Info("Unexpected sub command.");
                    parsingError = true;
                }
            }
           
            else if ((e.ResponseCode == 2 || e.ResponseCode == 99 || e.ResponseCode == 73 || e.ResponseCode == 82 || e.ResponseCode == 9999) && e.SubCommand == DeviceConst.EMV_CARD_STATUS)
            {
                // Card status replies map to fixed texts: 73 means inserted, 82 and 2 mean
                // removed, 99 means damaged, and 9999 means unknown problem. Other codes, or these
                // codes on other sub commands, fall through to the last branch.
                OnErrorEvent(new ErrorEventArgs(e.SubCommand, e.ResponseCode,
                        e.ResponseCode == 73 ? "Chip Card Inserted" :
                        e.ResponseCode == 82 ? "Chip Card Removed" :
                        e.ResponseCode == 2 ? "Chip Card Removed" :
                        e.ResponseCode == 99 ? "Damaged or invalid card" : "Unknown problem"));
            }
            else
            {
                // The description is the reply payload decoded as ASCII.
                OnErrorEvent(new ErrorEventArgs(e.SubCommand, e.ResponseCode, Encoding.ASCII.GetString(e.Data)));
            }

            Log.Info("Exit");
            
        }

        public void ProcessUSCDBTAID(string aid, bool bypass)
        {
            Log.Info("Enter");
            // Only the four known debit AIDs send a command. Bypass false picks the CVM variant
            // and true picks the NO_CVM variant; any other AID is only logged.
            switch (aid)
            {
                case DeviceConst.US_DEBIT_AID_DS:
                    TeliumManager.MessageHandler.DirectIO(bypass == false ? RBAProtocolConst.CVM_USCDBTAID_DS : RBAProtocolConst.NO_CVM_USCDBTAID_DS);
                    break;
                case DeviceConst.US_DEBIT_AID_DNA:
                    TeliumManager.MessageHandler.DirectIO(bypass == false ? RBAProtocolConst.CVM_USCDBTAID_DNA : RBAProtocolConst.NO_CVM_USCDBTAID_DNA);
                    break;
                case DeviceConst.US_DEBIT_AID_VI:
                    TeliumManager.MessageHandler.DirectIO(bypass == false ? RBAProtocolConst.CVM_USCDBTAID_VI : RBAProtocolConst.NO_CVM_USCDBTAID_VI);
                    break;
                case DeviceConst.US_DEBIT_AID_MC:
                    TeliumManager.MessageHandler.DirectIO(bypass == false ? RBAProtocolConst.CVM_USCDBTAID_MC : RBAProtocolConst.NO_CVM_USCDBTAID_MC);
                    break;
                default:
                    Log.Info(aid);
                    break;
            }
            Log.Info("Exit");
        }

        public void InitiateEMV(Dictionary<string, string> data)
        {
            Log.Info("Enter");

            // Sends four messages in this order: clear display, EMV start, then messages 14 and 13
            // built from data.
            clearDisplay();
            // Initiate EMV
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.MSG_EMV_INIT);

            //Set up amount data
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(14, data));

            //Allow the return of Chip type cards in addition to chip cards
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(13, data));

            Log.Info("Exit");
        }

        public void RequestEMV(Dictionary<string, string> data)
        {
            Log.Info("Enter");

            if (data.ContainsKey("DisplayText"))
            {
                clearDisplay();
                DisplayText displayText = Conversion.DeserializeDisplayText(data["DisplayText"]);
                if (displayText.line1.Length > 0){
                    TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildDisplayMessage(displayText.line1));
                }
                if (displayText.line2.Length > 0){
                    TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildDisplayMessage(displayText.line2));
                }

                if (displayText.line3.Length > 0){
                    TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildDisplayMessage(displayText.line3));
                }

                if (displayText.line4.Length > 0){
                    TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildDisplayMessage(displayText.line4));
                }

                if (displayText.line5.Length > 0){
                    TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildDisplayMessage(displayText.line5));
                }
            }

            // Messages 4 and 13 are sent whether or not any display text was given.
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(4, data));
            //Allow the return of Chip type cards in addition to chip cards
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(13, data));
            Log.Info("Exit");
        }

        public void ConfirmEMV(Dictionary<string,string> data)
        {
            Log.Info("Enter");
            // The display is cleared before message 3304 is built from data and sent.
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CLR_15);
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(3304, data));
            Log.Info("Exit");
        }

        // Complete EMV transaction to clean up status
        public void ResetEMV(Dictionary<string, string> data)
        {
            Log.Info("Enter");

            // The flow is resumed first, and then message 13 and the EMV sync command follow.
            EMVResumeFlow();
            TeliumManager.MessageHandler.DirectIO(MessageBuilder.BuildEMVMessage(13, data));
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.EMV_SYNC);

            Log.Info("Exit");
        }

        private void clearDisplay()
        {
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CLR_15);
        }


        public void EMVSuspendFlow()
        {
            // EMVSuspendFlow and EMVResumeFlow each send one fixed command; ResetEMV calls the
            // resume.
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.EMV_SUSPEND);
        }

        public void EMVResumeFlow()
        {
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.EMV_RESUME);
        }


    }
}
