/*
 * Drives the terminal display through the Telium manager's message handler. It turns a key
 * dictionary into a framed enable-display command, and turns handler callbacks back into this
 * object's data or error events. Button results are stored in fields before the event fires, so a
 * DataEvent listener such as RBADisplay.DataOccurred can read ButtonId and DataType from the
 * properties. Initialize re-attaches both handler subscriptions, and calling it after the
 * constructor does not double them.
 */
using log4net;
using RENBEREN.Device.Events;
using System.Collections.Generic;
using System.Text;
using RENBEREN.Device.Util;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public class DisplaySO : BaseSO
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DisplaySO));
        /// <summary>
        /// Button, data type and text keep the values from the last status 0 callback. A failed
        /// callback leaves them unchanged.
        /// </summary>
        private int _buttonId;
        private int _dataType;
        private string _alphanumericData;

        public int ButtonId
        {
            get { return _buttonId; }
        }

        public int DataType
        {
            get { return _dataType; }
        }

        public string AlphanumericData
        {
            get { return _alphanumericData; }
        }


        public DisplaySO()
        {
            XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        public DisplaySO(TeliumManager mgr):base(mgr)
        {
            Log.Info("Enter");

            //Set up listener for incoming event.
            mgr.MessageHandler.ButtonPressCaptured += ButtonPressCaptured;
            _teliumManager.MessageHandler.SystemError += SystemError;

            Log.Info("Exit");
        }

        public override void Initialize(int device)
        {
            Log.Info("Enter.Exit");

            // Removing before adding leaves one ButtonPressCaptured subscription, whether the
            // constructor already added it or Initialize runs again.
            _teliumManager.MessageHandler.ButtonPressCaptured -= ButtonPressCaptured;
            _teliumManager.MessageHandler.ButtonPressCaptured += ButtonPressCaptured;

            _teliumManager.MessageHandler.SystemError -= SystemError;
            _teliumManager.MessageHandler.SystemError += SystemError;
        }

        //On system error, fire event with *NEW* status code appended to handle flow through layers
        private void SystemError(object sender, SystemErrorEventArgs e)
        {
            Log.Info("Enter");
            // Passes 0 as the command, together with the system error code and description from
            // the handler.
            OnErrorEvent(new ErrorEventArgs(0, e.SystemErrorCode, e.SystemErrorDescription));
            Log.Info("Exit");
        }

        //Triggered by a new encrypted button data event.
        private void ButtonPressCaptured(object sender, DisplayEventArgs e)
        {
            Log.Info("Enter. New encrypted button data available.");

            if (0 == e.Status)
            {
                //Assemble data for transmission
                Log.Info("Prepare Button data for transmission to listener");
                // The fields are set before OnDataEvent so that listeners reading the properties
                // during the event see this press.
                _buttonId = e.ButtonId;
                _dataType = e.CmdType;
                _alphanumericData = e.Data;
                OnDataEvent(new DataEventArgs(e.Status));
            }
            else
            {
                // A non-zero status raises an error with CmdType and the status, and none of the
                // stored fields change.
                OnErrorEvent(new ErrorEventArgs(e.CmdType, e.Status));           
            }
                        
            Log.Info("Exit");
        }

        public void EnableDisplay(Dictionary<string , string> data)
        {
            Log.Info("Enter");
            // A null dictionary sends nothing to the terminal.
            if (data == null)
                return;

            StringBuilder builder = new StringBuilder();
            // A missing File key becomes an empty name. For example, File FORM1, ElementType T,
            // TextElementId 2 and Prompt Hi build 24.FORM1, then character 28, then T2,Hi.
            builder.Append("24.").Append((data.ContainsKey("File")?data["File"]:""));
            builder.Append((char) 28);
            
            // Only ElementType T adds a text element. In that case TextElementId and Prompt must
            // both be present, or the indexer throws.
            if (data.ContainsKey("ElementType") && data["ElementType"].Equals("T"))
            {
                builder.Append('T').Append(data["TextElementId"]).Append(',');
                builder.Append(data["Prompt"]);
            }

            byte[] buff = MessageBuilder.BuildMessage(builder.ToString());
            TeliumManager.MessageHandler.EnableDisplay(buff);
                  
            Log.Info("Exit");
        }


    }
}
