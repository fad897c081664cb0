/*
 * Listens on a TCP port for USB event notices sent from the local machine and forwards each one to
 * the device manager as a system request. The constructor starts the accept loop on its own thread
 * and returns at once. That loop binds to the first address the host name resolves to and the
 * configured port, then serves connections one at a time. Peers that are not local are closed
 * unread, and local ones are read as ASCII until they close or send the _USBEVENT marker. The
 * collected text goes to DeviceManager.Instance.Request under the key UsbEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RENBEREN.Device.Events;
using RENBEREN.Properties;

namespace RENBEREN.Device.Events
{
    public class UsbEventsListener
    {
        private Socket m_sock;

        public UsbEventsListener() 
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Enter.Exit constructor");
            // A background thread, so its endless accept loop does not keep the process alive.
            Thread t = new Thread(new ThreadStart(startServer));
            t.Name = "sdk.device.events.UsbEventListener";
            t.IsBackground = true;
            t.Start();
        }

        

        private void startServer()
        {
            Log.Info("Enter.");
            Byte[] bytes = new Byte[1024];
            IPHostEntry ipHostInfo = Dns.Resolve(Dns.GetHostName());
            IPAddress ipAddress = ipHostInfo.AddressList[0];
            // The host entry is resolved once here, and IsLocalEndPoint later compares each peer
            // against this same entry.
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Settings.Default.UsbDetectListnerPort);

            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        
            try
            {
                listener.Bind(localEndPoint);
                listener.Listen(10);

                // Only an exception of the listening socket leaves this loop and ends listening for
                // the life of the process; one from a connection or its request ends that connection.
                while (true)
                {
                    // Start listening for connections.  
                    Log.Info("Waiting for a connection...");

                    // Accept blocks, and each connection is read and handled before the next one
                    // is accepted, so one slow peer delays the rest.
                    Socket handler = listener.Accept();

                    try
                    {
                        if (!IsLocalEndPoint(handler.RemoteEndPoint, ipHostInfo))
                        {
                            Log.Warn("Connection from non-local endpoint ignored: " + handler.RemoteEndPoint);
                            handler.Close();
                            continue;
                        }

                        // An incoming connection needs to be processed. 
                        String data = null;

                        while (true)
                        {
                            bytes = new byte[1024];
                            int bytesRec = handler.Receive(bytes);
                            if (bytesRec == 0)
                            {
                                break;
                            }
                            // Appending to a null string simply starts it, so the first chunk
                            // needs no special case. Chunks accumulate because the marker may
                            // arrive split across reads, and any bytes after it in the same chunk
                            // stay in data.
                            data += Encoding.ASCII.GetString(bytes, 0, bytesRec);
                            if (data.IndexOf("_USBEVENT") > -1)
                            {
                                break;
                            }
                        }
                        Log.Info("UsbEvent message: " + data);

                        Dictionary<string, string> dict = new Dictionary<String, string>();
                        dict.Add("Request", "System");
                        dict.Add("RequestType", "UsbEvent");
                        // If the peer closes before sending anything, data stays null and nothing
                        // is forwarded.
                        dict.Add("Message", data);
                        dict.Add("UsbEvent", data);
                        if (data != null)
                            DeviceManager.Instance.Request("UsbEvent", dict);

                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                    }
                    catch (Exception e)
                    {
                        // A failure on one connection is logged and that socket is closed; the
                        // accept loop then carries on.
                        Log.Warn(e.ToString());
                        handler.Close();
                    }
                }


            }
            catch (Exception e)
            {
                Log.Warn(e.ToString());
            }
            finally
            {
                listener.Close();
            }
            Log.Info("Exit.");

        }

        private static bool IsLocalEndPoint(EndPoint endPoint, IPHostEntry hostInfo)
        {
            IPEndPoint remote = endPoint as IPEndPoint;
            if (remote == null)
            {
                return false;
            }
            if (IPAddress.IsLoopback(remote.Address))
            {
                return true;
            }
            foreach (IPAddress address in hostInfo.AddressList)
            {
                if (address.Equals(remote.Address))
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(UsbEventsListener));
    }
}
