/*
 * Talks to a terminal over a serial port using fixed line settings and a port name from settings.
 * The constructor subscribes the message handler to both stream events, then opens the port
 * through connect. Each burst of incoming bytes is read into the inherited buffer m_byBuff.
 * OnReceivedData reports whether the burst began with ACK. Bursts longer than three bytes are
 * acknowledged, stripped of leading ACKs and raised as DeviceStreamEvent on separate tasks. Send
 * and receive failures are not thrown; they are reported as SystemFailure events. Disconnect drops
 * the port and the subscriptions, and connect rebuilds them.
 */
using RENBEREN.Device.Events;
using System;
using System.Text;
using System.IO.Ports;
using RENBEREN.Device.Util;
using RENBEREN.Device.Terminal.Telium.RBA;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace RENBEREN.Device.Comm
{
    public class Rs232Stream : DeviceStream
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Rs232Stream));

        private SerialPort m_SerialPort = null;
        private bool disposed = false;

        /// <summary>
        /// Never throws on a port that cannot be opened, because connect catches every exception
        /// and only returns false, which this constructor ignores.
        /// </summary>
        public Rs232Stream(IMessageHandler messageHandler)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");

            _messageHandler = messageHandler;

            m_SerialPort = new SerialPort();
            // connect resubscribes only when the port is null, which it is not here, so these
            // subscriptions are made once per construction.
            DeviceStreamEvent += new DeviceStreamEventHandler(_messageHandler.HandleDeviceStreamEvent);
            MessageSentEvent += new MessageSentEventHandler(_messageHandler.HandleMessageSentEvent);

            connect();
            Log.Info("Exit");
        }

        /// <summary>
        /// Returns true only when Open succeeds. Calling it on a port that is already open makes
        /// Open throw, and the general catch turns that into false.
        /// </summary>
        public override bool connect()
        {
            Log.Info("Enter");
            bool bRet = true;

            // Disconnect drops the port and the message handler's subscriptions; a later connect
            // makes them again.
            if (m_SerialPort == null)
            {
                m_SerialPort = new SerialPort();
                DeviceStreamEvent += new DeviceStreamEventHandler(_messageHandler.HandleDeviceStreamEvent);
                MessageSentEvent += new MessageSentEventHandler(_messageHandler.HandleMessageSentEvent);
            }
            m_SerialPort.PortName = RENBEREN.Properties.Settings.Default.CdcCommPort;
            m_SerialPort.BaudRate = 115200;
            m_SerialPort.Parity = Parity.None;
            m_SerialPort.DataBits = 8;
            m_SerialPort.StopBits = StopBits.One;
            // With ReadTimeout, a Read that waits past 1000 ms throws. With WriteTimeout, a Write
            // blocked past 5000 ms throws TimeoutException, which SendBytes logs byte by byte.
            m_SerialPort.Handshake = Handshake.XOnXOff;
            m_SerialPort.ReadTimeout = 1000;
            m_SerialPort.WriteTimeout = 5000;

            // Subscribed before Open so that no early data event is missed. Calling connect again
            // first removes the handler it added before, so there is only ever one.
            m_SerialPort.DataReceived -= new SerialDataReceivedEventHandler(OnReceivedData);
            m_SerialPort.DataReceived += new SerialDataReceivedEventHandler(OnReceivedData);

            try
            {
                m_SerialPort.Open();
                bRet = true;
            }
            catch (System.IO.IOException ex_io)
            {
                Log.Error("(0)Port cannot be opened :" + m_SerialPort.PortName, ex_io);
                bRet = false;
            }
            catch (Exception ex)      // Server exception, bail out with NO connection
            {
                Log.Error("DeviceStream.connect Server Connect failed! {0}", ex);
                bRet = false;
            }
            Log.Info("Exit. " + (bRet ? "Connected" : "Not connected"));
            return bRet;
        }

        /// <summary>
        /// Returns false after it has closed the port. It returns true when the port was not open
        /// or when an exception was caught, including the null port after an earlier Disconnect.
        /// </summary>
        public override bool Disconnect()
        {
            bool bRet = true;
            try
            {
                if (m_SerialPort.IsOpen)
                {
                    // Unsubscribing with new delegate instances works because delegates compare
                    // equal by target and method.
                    DeviceStreamEvent -= new DeviceStreamEventHandler(_messageHandler.HandleDeviceStreamEvent);
                    MessageSentEvent -= new MessageSentEventHandler(_messageHandler.HandleMessageSentEvent);
                    m_SerialPort.DataReceived -= OnReceivedData;
                    
                    m_SerialPort.Close();
                    // The port is set to null, so any later SendBytes or Disconnect call throws
                    // and reaches the catch blocks, until connect makes a new one.
                    m_SerialPort = null;
                    bRet = false;
                }
            }
            catch (System.IO.IOException ex_io)
            {
                Log.Error("(0)Port cannot be opened :" + m_SerialPort.PortName);
            }
            catch (Exception ex)      // Server exception, bail out with NO connection
            {
                Log.Error("DeviceStream.connect Server Connect failed! {0}", ex);
            }
            Log.Info("Exit. " + (bRet ? "Connected" : "Not connected"));
            return bRet;
        }

        /// <summary>
        /// Runs on the serial port's event thread. The 50 ms pause lets more of a message arrive
        /// before BytesToRead is sampled, so a message is usually read in one piece.
        /// </summary>
        private void OnReceivedData(object sender, SerialDataReceivedEventArgs e)
        {
            Log.Info("Enter");
            Thread.Sleep(50);

            int nBytesRec = m_SerialPort.BytesToRead;
            Log.Debug("nBytesRec: " + nBytesRec + " m_byBuff: " + m_byBuff.Length);
            
            // A burst larger than m_byBuff is dropped whole. Both port buffers are emptied, and
            // the handler gets SystemFailure with "SYSTEM_FAILURE" and no data.
            if (nBytesRec > m_byBuff.Length)
            {
                m_SerialPort.DiscardInBuffer();
                m_SerialPort.DiscardOutBuffer();
                Array.Clear(m_byBuff, 0, m_byBuff.Length);
                OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "SYSTEM_FAILURE"));
                return; // discarded any Received Data
            }

            try
            {

                int nRead = m_SerialPort.Read(m_byBuff, 0, nBytesRec);
                // Reports ACK or not on a separate task. The first byte is taken now, since the
                // task can run after the clear below.
                bool bAck = m_byBuff[0] == RBAProtocolConst.ACK;
                // Raised for every read, including a one-byte ACK, so the handler learns of ACK or
                // NAK replies to what was sent.
                Task.Factory.StartNew(() => OnMessageSentEvent(new MessageSentEventArgs(bAck)), System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                if (nBytesRec > 0)
                {
                    string sReceived = Encoding.ASCII.GetString(m_byBuff, 0, nBytesRec);
                    // Reads of one to three bytes, such as a lone ACK, are neither acknowledged
                    // nor forwarded, and m_byBuff is not cleared for them.
                    if (nBytesRec > 3)
                    {
                        // SendBytes writes the whole array whatever len is, so this sends the
                        // single ACK byte.
                        Task.Factory.StartNew(() => SendBytes(RBAProtocolConst.ACK_06, 1, 0), System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        Log.Debug("Received data len = " + nBytesRec);
                        // Only the framing and the message id: the rest can carry card data.
                        Log.Debug(Conversion.ByteArrayToHexString(m_byBuff, Math.Min(nRead, 4), false));
                        // Skips up to two leading ACKs. For example, ACK ACK STX gives 2, ACK STX
                        // gives 1, and STX or any other first byte gives 0.
                        int startIdx = (m_byBuff[0] == RBAProtocolConst.STX) ? 0 : (m_byBuff[0] == RBAProtocolConst.ACK ? ( (m_byBuff[1] == RBAProtocolConst.ACK) ? 2 : 1 ) : 0);
                        int len = nBytesRec - startIdx;
                        // When the read ends on ETX, len counts one byte more for the LRC that has
                        // not arrived. For example, with 10 bytes and a start of 1, len is 10, and
                        // only the 9 received bytes are copied, so the LRC slot stays 0.
                        if (m_byBuff[nBytesRec - 1] == RBAProtocolConst.ETX)
                        {
                            len += 1;
                        }
                        byte[] data = new byte[len];
                        Buffer.BlockCopy(m_byBuff, startIdx, data, 0, nBytesRec - startIdx);

                        // The task holds its own data array, so the clear that follows cannot
                        // change it; sReceived still includes any leading ACK bytes.
                        Task.Factory.StartNew(() => fireDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.Success, data, len, sReceived)), System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        Array.Clear(m_byBuff, 0, m_byBuff.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("DeviceStream.OnReceiveData ", ex);
                // Reached when Read or a later step throws. The report is made synchronously from
                // whatever first byte m_byBuff holds.
                OnMessageSentEvent(new MessageSentEventArgs((m_byBuff[0] == RBAProtocolConst.ACK) ? true : false));
            }
            Log.Info("Exit");
        }

        private void fireDeviceStreamEvent(object obj)
        {
            Log.Info("Enter");
            OnDeviceStreamEvent(obj as DeviceStreamEventArgs);
            Log.Info("Exit");
        }

        /// <summary>
        /// len and offset only shape the debug log; the full msg array is written. A null or empty
        /// msg raises SystemFailure "NO_DATA" instead of writing anything.
        /// </summary>
        public override void SendBytes(byte[] msg, int len, int offset)
        {
            Log.Info("Enter");            
            if (Log.IsDebugEnabled)
            {
                if (msg != null && len > 1)
                {
                    Log.Debug(ByteArrayToString(msg, len));
                }
            }

            if (msg == null || msg.Length == 0)
            {
                OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "NO_DATA"));
            }
            else
            {
                try
                {
                    m_SerialPort.Write(msg, 0, msg.Length);
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        Log.Error("A timeout occured while sending bytes to the device.");
                        String toPrint = "";
                        for (int i = 0; i < msg.Length; i++)
                        {
                            toPrint += msg[i] +" ";
                        }
                        Log.Error(String.Format("Message: {0}", toPrint));
                    }
                    Log.Error("DeviceStream.SendMessage Exception:", ex);
                    // Write failures, timeouts included, are not rethrown; the handler receives
                    // SystemFailure with "SEND_FAILED".
                    OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "SEND_FAILED"));
                }
                Log.Info("Exit");
            }
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits, so {0x06, 0x1C} gives "061c".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// len only sets the builder's starting capacity; every byte of ba is formatted.
        /// </summary>
        public static string ByteArrayToString(byte[] ba, int len)
        {
            StringBuilder hex = new StringBuilder(len * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Releases the serial port.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes repeat calls return at once, so the port and the base are
            // disposed only on the first call.
            if (disposed)
                return;

            if (disposing)
            {
                //dispose of managed resources
                if (m_SerialPort != null)
                    m_SerialPort.Dispose();
            }
            //dispose of unmanaged resources
            disposed = true;

            base.Dispose(disposing);
        }
    }
}
