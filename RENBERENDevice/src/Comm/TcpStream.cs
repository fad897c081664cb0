/*
 * Talks to a device over TCP, using the IP address and port from application settings. The
 * constructor subscribes the given message handler to the stream and sent-message events and then
 * starts an asynchronous connect. OnConnect posts the first receive, and OnReceivedData posts the
 * next one after each read, so reading goes on until the peer closes or an exception occurs. A
 * received chunk longer than one byte is answered with an ACK byte and forwarded as a stream
 * event; a single byte is reported as a send acknowledgement. Sends are synchronous on the same
 * socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using RENBEREN.Device.Comm;
using RENBEREN.Device.Events;
using log4net;
using RENBEREN.Device.Terminal.Telium.RBA;
using RENBEREN.Properties;
using log4net.Config;

namespace RENBEREN.Device.Comm
{
    public class TcpStream : DeviceStream
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TcpStream));
        /// <summary>
        /// Replaced on every connect call; the callbacks work on the socket passed as async state
        /// rather than on this field.
        /// </summary>
        Socket m_sock; //Server connection

        public TcpStream(IMessageHandler messageHandler)
        {
            XmlConfigurator.Configure();
            Log.Info("Enter");
            _messageHandler = messageHandler;
            // Handlers are attached before connecting so that events raised by the receive loop
            // reach the message handler.
            this.DeviceStreamEvent += new DeviceStreamEventHandler(_messageHandler.HandleDeviceStreamEvent);
            this.MessageSentEvent += new MessageSentEventHandler(_messageHandler.HandleMessageSentEvent);
            // Returns as soon as the connect is started, so the socket may not yet be connected
            // when the constructor finishes.
            connect();
            Log.Info("Exit");
        }

        public override bool connect()
        {
            Log.Info("Enter");
            // Must parse as an IP address: a host name makes IPAddress.Parse throw, which is
            // logged and makes connect return false.
            String address = RENBEREN.Properties.Settings.Default.TcpIp;
            bool retVal = true;

            try
            {
                // Any live socket is shut down and closed first so reconnecting never leaves two
                // open connections; one that never connected or has dropped is closed too.
                if ((m_sock != null) && m_sock.Connected)
                {
                    m_sock.Shutdown(SocketShutdown.Both);
                    Thread.Sleep(10);
                    m_sock.Close();
                }
                else if (m_sock != null)
                    m_sock.Close();
                m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEnd = new IPEndPoint(IPAddress.Parse(address), RENBEREN.Properties.Settings.Default.TcpPort);
                m_sock.Blocking = false;
                AsyncCallback onconnect = new AsyncCallback(OnConnect);
                // The new socket is passed as state so OnConnect checks the socket this call
                // created.
                m_sock.BeginConnect(ipEnd, onconnect, m_sock);
            }
            catch (Exception e)
            {
                Log.Error("DeviceStream.connect Server Connect failed! {0}", e);
                retVal = false;
            }
            Log.Info("Exit. " + (retVal ? "Connected" : "Not connected"));
            // True only means the connect was started without an exception; the outcome is known
            // only in OnConnect.
            return retVal;
        }

        public override bool Disconnect()
        {
            Log.Info("Not implemented");
            return false;
        }

        /// <summary>
        /// Completion callback of BeginConnect, run on a thread-pool thread; on success it starts
        /// the receive loop, otherwise it only logs.
        /// </summary>
        private void OnConnect(IAsyncResult ar)
        {
            Log.Info("Enter");
            Socket sock = (Socket)ar.AsyncState;
            try
            {
                if (sock.Connected)
                {
                    SetupReceiveCallback(sock);
                }
                else
                    Log.Error("DeviceStream.OnConnect. Unable to connect to remote machine. Connect Failed!");
            }
            catch (Exception e)
            {
                Log.Error("DeviceStream.OnConnect Server Connect failed!", e);
            }
            Log.Info("Exit");
        }

        private void SetupReceiveCallback(Socket sock)
        {
            Log.Info("Enter");
            try
            {
                AsyncCallback receiveData = new AsyncCallback(OnReceivedData);
                // Reads up to the whole m_byBuff from index 0, so each read overwrites earlier
                // data; only one receive is pending at a time because the next is posted from
                // OnReceivedData.
                sock.BeginReceive(m_byBuff, 0, m_byBuff.Length, SocketFlags.None, receiveData, sock);
            }
            catch (Exception e)
            {
                Log.Error("DeviceStream.SetupRecieveCallback.", e);
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// len and offset are ignored; the whole msg array is always sent, synchronously, and send
        /// errors are logged and reported as SystemFailure.
        /// </summary>
        public override void SendBytes(byte[] msg, int len, int offset)
        {
            Log.Info("Enter");
            try
            {
                m_sock.Send(msg, msg.Length, SocketFlags.None);
            }
            catch( Exception e)
            {
                Log.Error("DeviceStream.SendMessage Exception:", e);
                // A failed send is reported to subscribers as a SystemFailure event with no
                // buffer, a zero count and the text SEND_FAILED, rather than as an exception to
                // the caller.
                OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.SystemFailure, null, 0, "SEND_FAILED"));
            }
            Log.Info("Exit");
        }

        /// <summary>
        /// Completion callback for each receive: it decides whether the chunk is a message or a
        /// single-byte acknowledgement, raises the matching events and posts the next receive.
        /// </summary>
        private void OnReceivedData(IAsyncResult ar)
        {
            Log.Info("Enter");
            Socket sock = (Socket)ar.AsyncState;
            try
            {
                // EndReceive returns 0 when the peer has closed the connection, which leads to the
                // branch that shuts the socket down.
                int nRead = sock.EndReceive(ar);
                if (nRead > 0)
                {

                    // ASCII text of the bytes read, used to locate the last ETX and passed on
                    // alongside the raw buffer.
                    string data = Encoding.ASCII.GetString(m_byBuff, 0, nRead);

                    // Every read of two or more bytes is treated as a message: a one-byte ACK is
                    // sent back first, then the events are raised.
                    if (nRead > 1)//because ACK message is often but not always appended by 'ETX' and LRC
                    {
                        //Acknowledge reception of data
                        SendBytes(RBAProtocolConst.ACK_06, 1, 0);

                        Log.Info("Received data len = " + nRead);

                        // A message whose first byte is ACK or NAK_21 also settles the previous
                        // send: ACK gives true, NAK_21 gives false.
                        if (m_byBuff[0] == RBAProtocolConst.ACK || m_byBuff[0] == RBAProtocolConst.NAK_21)
                            OnMessageSentEvent(new MessageSentEventArgs(m_byBuff[0] == RBAProtocolConst.ACK ? true : false));

                        Log.Info("Notifying message received.");
                        // The third argument is the index of the last ETX plus 2, covering ETX and
                        // the byte after it; with ETX at index 10 it is 12, and with no ETX it is
                        // 1.
                        OnDeviceStreamEvent(new DeviceStreamEventArgs(DeviceStreamEventArgs.StatusCode.Success, m_byBuff, data.LastIndexOf(RBAProtocolConst.ETX_03) + 2, data));

                        //for some reason the position of ETX moves which is not ok
                        Array.Clear(m_byBuff, 0, m_byBuff.Length);
                    }
                    else if (nRead == 1)
                    {
                        //was from Ingenico strange, Client gets ACK/NAK separate from the ETX/LRC message.
                        Log.Info("Notifying message sent acknowledged.");
                        // Any single byte other than ACK is reported as a failed send, not only
                        // NAK.
                        OnMessageSentEvent(new MessageSentEventArgs(m_byBuff[0] == RBAProtocolConst.ACK ? true : false));
                    }
                    
                    //Keep reading data
                    SetupReceiveCallback(sock);
                }
                else
                {
                    // RemoteEndPoint is read before Shutdown and Close, and no further receive is
                    // posted after this.
                    Log.Info("DeviceStream.OnReceiveData. Client disconnected " + sock.RemoteEndPoint);
                    sock.Shutdown(SocketShutdown.Both);
                    sock.Close();
                }
            }
            catch (Exception e)
            {
                // An exception here also ends the loop, because the next receive is posted only
                // inside the try.
                Log.Error("DeviceStream.OnReceiveData ", e);
            }
            Log.Info("Exit");
        }

    }
}
