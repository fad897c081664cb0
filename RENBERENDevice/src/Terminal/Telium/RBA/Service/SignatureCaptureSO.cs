/*
 * Starts signature capture on the terminal and hands the captured signature to listeners through
 * SignatureData, SignatureFormat and DataType. BeginCapture sends the capture request, the
 * handler's SignatureCaptured callback fills the fields, and the data event then tells listeners
 * to read them. Initialize re-attaches the callback, initializes the handler for the device and
 * sends the signature configuration, in that order.
 */
using log4net;
using RENBEREN.Device.Events;
using System.Collections.Generic;
using System.Text;
using log4net.Config;

namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public class SignatureCaptureSO : BaseSO
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SignatureCaptureSO));
        private byte[] _signatureData;
        private int _signatureFormat;
        private int _dataType;

        public int DataType 
        {
            get { return _dataType; }
        }

        public byte[] SignatureData
        {
            get { return _signatureData; }
        }

        public int SignatureFormat
        {
            get { return _signatureFormat; }
        }

        public SignatureCaptureSO()
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            Log.Info("Exit");
        }

        public SignatureCaptureSO(TeliumManager mgr): base(mgr)
        {
            Log.Info("Enter");

            //Set up listener for incoming event.
            mgr.MessageHandler.SignatureCaptured += SignatureCaptured;

            Log.Info("Exit");
        }

        //Triggered by a new signature data event.
        private void SignatureCaptured(object sender, SignatureCaptureEventArgs e)
        {
            Log.Info("Enter. New Signature data available.");

            // Success needs response code 2 and non-null signature bytes. Code 2 with no bytes is
            // reported as an error, and the fields keep the previous signature.
            if (2 == e.ResponseCode && null != e.SigData)
            {
                //Assemble signature data for transmission
                Log.Info("Prepare Sig data for transmission to listener");
                _dataType = e.MsgCode;
                _signatureData = e.SigData;
                _signatureFormat = e.SigFormat;
                // The event value is the response code, which is always 2 on this path.
                OnDataEvent(new DataEventArgs(e.ResponseCode));
            }
            else
            {
                OnErrorEvent(new ErrorEventArgs(e.MsgCode, e.ResponseCode));
            }

            

            Log.Info("Exit");
        }
        public override void Initialize(int device)
        {
            Log.Info("Enter");

            _teliumManager.MessageHandler.SignatureCaptured -= SignatureCaptured;
            _teliumManager.MessageHandler.SignatureCaptured += SignatureCaptured;
            // The handler is initialized for the device before the signature configuration command
            // is sent.
            TeliumManager.MessageHandler.Initialize(device);
            TeliumManager.MessageHandler.DirectIO(RBAProtocolConst.CFG_SIGNATURECAPTURE);
            Log.Info("Exit");

        }

        public void BeginCapture(Dictionary<string, string> data)
        {
            Log.Info("Enter");
            // A null dictionary sends no capture request.
            if (data == null)
                return;

            StringBuilder builder = new StringBuilder();
            builder.Append("20.");
            // Without a Prompt key the default prompt is used, and without File the part after
            // character 28 is empty. For example, Prompt Sign here and File SIG1 give 20.Sign
            // here, then character 28, then SIG1.
            builder.Append(data.ContainsKey("Prompt") ? data["Prompt"] : "Please Sign below");
            builder.Append((char) 28);
            builder.Append(data.ContainsKey("File")? data["File"] : "");

            byte[] buff = MessageBuilder.BuildMessage(builder.ToString());

            TeliumManager.MessageHandler.EnableSignatureCapture(buff);

            Log.Info("Exit");
        }
    }
}
