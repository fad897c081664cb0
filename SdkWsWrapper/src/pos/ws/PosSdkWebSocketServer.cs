/*
 * Holds the server's connection state (listener, streams, client, flags) and forwards events to a
 * client proxy that the constructor subscribes to WsEvent. A one-shot timer callback stops its own
 * timer, hands queued unsent files to UnsentFilesManager, and then re-arms itself. The other
 * members return stored counters and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using SdkWsWrapper.WebSocket;
using SdkWsWrapper.WebSocket.Requests;
using System.Net.Security;
using SdkWsWrapper.pos.events;
using log4net.Core;
using log4net;
using Newtonsoft.Json;
using SdkWsWrapper.UnsentFiles;

namespace SdkWsWrapper.pos.ws
{
    partial class PosSdkWebSocketServer : IDisposable
    {
        #region Private Members
        private TcpListener server = null;
        private NetworkStream stream = null;
        private SslStream sslStream = null;
        private TcpClient client = null;
        private string strTS = "";
        private const string SettlePath = @"\SettleQueue";
        private System.Threading.Timer timerUnsentFiles = null;
        bool processingUnsentFiles = false;
        #endregion Private Members


      #region public members
        private bool _stopRequested = false;
        private IClientProxy m_IClientProxy = null;
        /// <summary>
        /// Read-only to callers through the Connected property.
        /// </summary>
        private bool connected = false;
        private Dictionary<string, string> posData = new Dictionary<string, string>();
        private Dictionary<string, string> posAdditionalData = new Dictionary<string, string>();
        private Dictionary<string, string> remoteResponse = new Dictionary<string, string>();        
        private bool _isDisposed = false;
        /// <summary>
        /// Static, so every server instance shares the same list.
        /// </summary>
        public static List<SdkWsWrapper.WebSocket.Requests.Level3Item> Level3items { get; set; }

        /// <summary>
        /// Added function to get count of number of backwards detected from tran log.
        /// </summary>
        public int ReturnBackwardCount()
        {
            return backwardCount;
        }

        public int ReturnProblemCardCount()
        {
            return problemCount;
        }

        public string ReturnManualMode()
        {
            return strManualMode;
        }

        void ProcessUnsentFiles(object obj)
        {
            // Disabling the timer first keeps the callback from running again while a slow batch
            // is still in progress.
            timerUnsentFiles.Change(Timeout.Infinite, Timeout.Infinite);
            // Set to true only for the duration of the UnsentFilesManager call.
            processingUnsentFiles = true;
            UnsentFilesManager.ProcessUnsentFiles();
            processingUnsentFiles = false;
            // A due time of 50000 ms with an infinite period fires once, so each run schedules
            // exactly one more run about 50 seconds after it finishes.
            timerUnsentFiles.Change(50000, Timeout.Infinite);
        }

        /// <summary>
        /// The main event that is used to send data back to the app.
        /// </summary>
        public event WsEventHandler WsEvent;
        public void OnWsEvent(WsEventArgs e)
        {
            // With no subscribers the event is null, and the call is skipped.
            if (WsEvent != null)
            {
                WsEvent(this, e);
            }
        }
        /// <summary>
        /// Indicates if the POS is connected or not.
        /// </summary>
        public Boolean Connected
        {
            get
            {
                return connected;
            }
        }
        #endregion public members

        public PosSdkWebSocketServer(IClientProxy proxy)
        {
          // Loads log4net settings from the application's XML configuration before the first Log
          // call.
          log4net.Config.XmlConfigurator.Configure();
          Log.Info("Enter");  
          m_IClientProxy = proxy;
          // Dereferences proxy, so a null proxy throws here; otherwise every OnWsEvent call
          // reaches HandleWsEvent.
          WsEvent += m_IClientProxy.HandleWsEvent;
         
          Log.Info("Exit");
        }
    }
}
