/*
 * Reports magnetic card swipes from the Telium message handler as this object's data and error
 * events, and arms the reader with an x17 command built from caller data. A swipe with status 0
 * records the message id and, except for chip sources, parses ISO track data into MSRData; it then
 * raises a data event carrying the source. Any other status raises an error. Initialize and Enable
 * both reset DataType and MSRData before the next read, and Initialize also reloads the bad-swipe
 * settings from the terminal configuration.
 */
using log4net;
using RENBEREN.Device.Events;
using System.Collections.Generic;
using RENBEREN.Device.Util;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
   
    public class MSRSO : BaseSO
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MSRSO));
        private int _dataType;

        public MSRSO()
        {
            XmlConfigurator.Configure();
            Log.Info("Enter.Exit");
        }

        public MSRSO(TeliumManager mgr):base(mgr)
        {
            Log.Info("Enter");

            //Set up listener for incoming event.
            mgr.MessageHandler.CardSwiped += CardSwiped;
            Log.Info("MSRSO : " + GetHashCode());

            Log.Info("Exit");
        }

        public int DataType
        {
            get { return _dataType; }
        }

        /// <summary>
        /// badswipesallowed, badswipePrompt and BadSwipeReaders are filled by readCfg. Without a
        /// loaded configuration they stay 0 and null.
        /// </summary>
        private int badswipesallowed = 0;
        private bool m_bFallback = false;
        private int m_BadReadCounter = 0;
        private string badswipePrompt = null;
        private string BadSwipeReaders = null;

        public override void Initialize(int device)
        {
            Log.Info("Enter");
            // readCfg runs first, so the bad-swipe settings follow the current TerminalConfig on
            // every Initialize.
            readCfg();
            _dataType = 0;
            MSRData = null;
            Log.Info("MSRSO : " + GetHashCode());

            // Remove-then-add keeps a single CardSwiped subscription across the constructor and
            // repeated Initialize calls.
            _teliumManager.MessageHandler.CardSwiped -= CardSwiped;
            _teliumManager.MessageHandler.CardSwiped += CardSwiped;
            Log.Info("Enter.Exit");
        }

        private void readCfg()
        {
            Device term = _teliumManager.TerminalConfig;
            // Without a loaded terminal configuration (SIM, TCP) the defaults above stay.
            if (term == null) return;
            badswipesallowed = term.BadSwipes;
            badswipePrompt = term.BadSwipePrompt;
            BadSwipeReaders = term.BadSwipeReaders;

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

        private void CardSwiped(object sender, CardSwipeEventArgs e)
        {
            Log.Info("Enter. New card data available.");

            if (e.Status != 0)
            {
                // The error description is the swipe payload decoded as ASCII.
                OnErrorEvent(new ErrorEventArgs(e.MsgId, e.Status, System.Text.Encoding.ASCII.GetString(e.Data)));
            }
            else
            {
                _dataType = e.MsgId;
                //Assemble data for transmission
                if (DeviceConst.SOURCE_CARD_DATA_CHIP != e.Source)
                {
                    // A chip card source skips ISO parsing, so MSRData keeps whatever it held
                    // before, which is null after Enable or Initialize.
                    MSRData = MessageParser.ParseIsoData(e.Data);
                }
                // The data event carries e.Source rather than the status, so listeners can tell
                // chip data from swiped data.
                OnDataEvent(new DataEventArgs(e.Source));
            }

            Log.Info("Exit");
        }

        public void Enable(Dictionary<string, string> data)
        {
            Log.Info("Enter");
            _dataType = 0;
            MSRData = null;
            // The display is cleared even when data is null, but the read command is sent only
            // when data is supplied.
            clearDisplay();

            if (data != null)
            {
                TeliumManager.MessageHandler.DirectIO(MessageBuilder.Buildx17Message(data));
            
            }
            Log.Info("Exit");

        }

        /// <summary>
        /// This overload only logs; the dictionary overload of Enable is the one that sends
        /// commands.
        /// </summary>
        public override void Enable(bool enableMSR)
        {
            Log.Info("Enter");
            Log.Info("Exit");
        }

        private void clearDisplay()
        {
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CLR_15);
        }
    
    }
}
