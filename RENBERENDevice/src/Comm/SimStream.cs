/*
 * Stands in for the serial stream by routing traffic through an RbaSimulator, while keeping the
 * same inherited buffer, events and message handler wiring. SendBytes turns the outgoing bytes
 * into a string and an encoded frame and hands both to the simulator. The simulator forwards the
 * frame to its WebSocket client, or answers with canned replies when no client is connected.
 * Replies come back through DataReceived into OnDataReceived, which copies them into m_byBuff. It
 * then raises DeviceStreamEvent on a new thread and reports through MessageSentEvent whether the
 * reply began with ACK.
 */
using RENBEREN.Device.Comm;
using RENBEREN.Device.Events;
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using RENBEREN.Device.Util;
using RENBEREN.Device.Terminal.Telium.RBA;

namespace RENBEREN.Device.Comm
{
    public class SimStream : DeviceStream
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SimStream));

        private RbaSimulator m_Simulator = null;

        public SimStream(IMessageHandler messageHandler)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter");
            _messageHandler = messageHandler;

            // The simulator's constructor starts its listening thread, so a client can connect as
            // soon as this returns.
            m_Simulator = new RbaSimulator();

            DeviceStreamEvent += new DeviceStreamEventHandler(_messageHandler.HandleDeviceStreamEvent);
            MessageSentEvent += new MessageSentEventHandler(_messageHandler.HandleMessageSentEvent);
            
            connect();
            Log.Info("Exit");
        }

        /// <summary>
        /// Every call adds one more DataReceived subscription, and nothing removes it. The
        /// constructor makes the first call.
        /// </summary>
        public override bool connect()
        {
            Log.Info("Enter");

            m_Simulator.DataReceived += new SimulatorDataReceivedEventHandler(OnDataReceived);


            Log.Info("Exit return");
            return true;
        }

        /// <summary>
        /// Leaves the simulator and its subscription running and always returns true.
        /// </summary>
        public override bool Disconnect()
        {
            Log.Info("Enter");
 
            Log.Info("Exit return");
            return true;
        }

        /// <summary>
        /// Called on the simulator's per-message thread while it holds its receive lock.
        /// BytesToRead therefore equals e.Data's length here, and the 50 ms pause delays the next
        /// message.
        /// </summary>
        private void OnDataReceived(object sender, SimulatorDataReceivedEventArgs e)
        {
            Log.Info("Enter");

            Thread.Sleep(50);

            int nBytesRec = m_Simulator.BytesToRead;
            Log.Debug("nBytesRec: " + nBytesRec + " m_byBuff: " + m_byBuff.Length);

            if (nBytesRec > m_byBuff.Length)
            {
                // On the simulator these two calls only reset BytesToRead to zero.
                m_Simulator.DiscardInBuffer();
                m_Simulator.DiscardOutBuffer();
                Array.Clear(m_byBuff, 0, m_byBuff.Length);
                OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, ""));
                return; // discarded any Received Data
            }

            try
            {

                int nRead = m_Simulator.BytesToRead;
                Buffer.BlockCopy(e.Data, 0, m_byBuff, 0, nRead);


                if (nBytesRec > 0)
                {
                    string sReceived = Encoding.ASCII.GetString(m_byBuff, 0, nBytesRec);
                    // Single-byte messages such as a lone ACK only produce the MessageSent report.
                    // Unlike the serial stream, nothing is acknowledged back and leading ACKs stay
                    // in the data.
                    if (nBytesRec > 1)
                    {
                        Log.Debug("Received data len = " + nBytesRec);
                        // Only the framing and the message id: the rest can carry card data.
                        Log.Info(Conversion.ByteArrayToHexString(m_byBuff, Math.Min(nRead, 4), false));
                       
                        Log.Debug("OnMessageSentEvent");

                        Thread newThread = new Thread(new ParameterizedThreadStart(fireDeviceStreamEvent));
                        newThread.Name = "DeviceStream Event " + (DateTime.Now - DateTime.Parse("1/1/1970 0:0:0")).TotalMilliseconds;
                        
                        byte[] arrivedData = m_byBuff.Clone() as byte[];

                        // The length runs through the last ETX and the byte after it. For example,
                        // the online reply has ETX at index 13, so the length is 15. With no ETX,
                        // LastIndexOf gives -1 and the length is 1.
                        newThread.Start(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.Success, arrivedData, sReceived.LastIndexOf('\x3')+2, sReceived));
                       
                        Array.Clear(m_byBuff, 0, m_byBuff.Length);  
                    }
                    // Taken from the received data, since m_byBuff is cleared above for multi-byte
                    // messages. A leading ACK byte gives true.
                    OnMessageSentEvent(new MessageSentEventArgs(e.Data[0] == RBAProtocolConst.ACK));
                }
                else
                {
                    Log.Info("DeviceStream.OnReceiveData. 0 bytes received. ");
                    // Reached for an empty message, and reports ACK only if m_byBuff still starts
                    // with one.
                    OnMessageSentEvent(new MessageSentEventArgs(m_byBuff[0] == RBAProtocolConst.ACK));
                }
            }
            catch (Exception ex)
            {
                Log.Error("DeviceStream.OnReceiveData ", ex);
                OnMessageSentEvent(new MessageSentEventArgs((m_byBuff[0] == RBAProtocolConst.ACK)));
            }
            Log.Info("Exit");
            Log.Info("Exit");
        }

        private void fireDeviceStreamEvent(object obj)
        {
            Log.Info("Enter");
            OnDeviceStreamEvent(obj as DeviceStreamEventArgs);
            Log.Info("Exit");
        }

        /// <summary>
        /// Write sends all of encodeData when a client is connected; otherwise it matches str
        /// against its canned commands. It does not read its last two arguments.
        /// </summary>
        public override void SendBytes(byte[] msg, int len, int offset)
        {
            Log.Info("Enter");
            Log.Debug("Send bytes: " + Conversion.ByteArrayToHexString(msg, len, false));

            if (msg == null || msg.Length == 0)
            {
                OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "NULL"));
            }
            else
            {
                string str = System.Text.Encoding.UTF8.GetString(msg);
                byte[] encodeData = Conversion.EncodeMessageToSend(str);
                try
                {
                    m_Simulator.Write(str, encodeData, 0, encodeData.Length);
                }
                catch (Exception ex)
                {
                    Log.Error("DeviceStream.SendMessage Exception:", ex);
                    OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "SEND_FAILED"));
                }
                Log.Info("Exit");
            }
        }
    }
}
