/*
 * Captures encrypted PIN results from the Telium message handler and exposes them as EncryptedPIN,
 * KSN and DataType to listeners of this object's data event. EnablePINEntry sends the fixed
 * PIN-entry command. Initialize re-attaches the capture handler and sends a key check. PINCaptured
 * splits a successful result into its two parts before raising the data event.
 */
using log4net;
using RENBEREN.Device.Events;
using System.Collections.Generic;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public class PINPadSO : BaseSO
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PINPadSO));
        private string _EncryptedPIN;
        private string _KSN;
        private int _dataType;

        public int DataType
        {
            get { return _dataType; }
        }

        public string EncryptedPIN
        {
            get { return _EncryptedPIN; }
        }

        public string KSN
        {
            get { return _KSN; }
        }

        public PINPadSO() 
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("Exit");
        }

        public PINPadSO(TeliumManager mgr):base(mgr)
        {
            Log.Info("Enter");

            //Set up listener for incoming event.
            mgr.MessageHandler.PINCaptured += PINCaptured;

            Log.Info("Exit");
        }

        public override void Initialize(int device)
        {
            Log.Info("Enter.Exit");

            // Removing before adding keeps one PINCaptured subscription alongside the one the
            // constructor added.
            _teliumManager.MessageHandler.PINCaptured -= PINCaptured;
            _teliumManager.MessageHandler.PINCaptured += PINCaptured;

            // The key check is sent only after the handler is re-attached.
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CHECK_KEYS);
        }
        
        //Triggered by a new encrypted PIN data event.
        private void PINCaptured(object sender, PINPadEventArgs e)     
        {
            Log.Info("Enter. New encrypted PIN data available.");

            if (0 == e.Status)
            {
                //Assemble PIN data for transmission
                Log.Info("Prepare PIN data for transmission to listener");
                _dataType = e.MsgCode;
                // Data must hold at least 16 characters. The first 16 become EncryptedPIN and the
                // rest become KSN, so a 36-character result leaves 20 characters for KSN.
                _EncryptedPIN = e.Data.Substring(0, 16);
                _KSN = e.Data.Substring(16);
                OnDataEvent(new DataEventArgs(e.Status));
            }
            else if (0 < e.Status)
            {
                //Assemble PIN data for transmission
                Log.Info("Prepare PIN data for transmission to listener");
                // A positive status blanks both values before the error, so listeners cannot read
                // the previous PIN. A negative status raises no event and keeps the old values.
                _EncryptedPIN = ""; 
                _KSN = "";
                OnErrorEvent(new ErrorEventArgs(e.MsgCode, e.Status));
            }

            Log.Info("Exit");
        }
    
        public void EnablePINEntry(Dictionary<string,string> data)
        {
            Log.Info("Enter");
            TeliumManager.MessageHandler.EnablePINEntry(RBAProtocolConst.ENABLE_PINENTRY);
            Log.Info("Exit");
        }
       
    }
}
