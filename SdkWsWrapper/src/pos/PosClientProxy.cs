/*
 * Connects a web socket client to the card device manager for payment transactions. Client text
 * reaches HandleWsEvent, which either answers a status query, forwards host-bound text through
 * RemoteClient, or turns a transaction request into a device request. Device results come back
 * through DeviceEventOccurred and are rewritten as hand-built JSON strings for the client. Start
 * has to run first, because both paths reply through the server object it creates. A transaction
 * is carried across separate events by the stored client request, the saved authorisation event
 * and reply, and static card flags. Each host call waits on the shared
 * PosSdkWebSocketServer.TFlagActive flag.
 */
namespace SdkWsWrapper.pos
{
  using System;
  using System.Text;
  using System.Collections.Generic;
  using System.Linq;
  using RENBEREN.Device.Events;
  using RENBEREN;
  using log4net;
  using log4net.Config;
  using Newtonsoft.Json;
  using SdkRemote.remote.rest;
  using UnsentFiles;
  using ws;
  using util;
  using System.Net;
  using SdkWsWrapper.Helpers;
  using System.Net.Sockets;


  /// <summary>
  /// Receives device events once SubscribeToEvent has registered it with the device manager.
  /// Receives client messages because Start hands this object to the PosSdkWebSocketServer it
  /// creates. Instance fields track one transaction's progress. The card-state flags are static, so
  /// every instance reads and writes the same values, and they outlive any single request.
  /// </summary>
  public sealed class PosClientProxy : IDisposable, IClientProxy, DeviceEventListener
  {
    /// <summary>
    /// Set when a chip confirmation ends with errorResponseCode CNSUP and the tagsList text check
    /// does not match. While it is true, the next swipe whose service code starts with 2 or 6 is
    /// sent as DamagedCardFallback, and then all three card flags are cleared. That does not happen
    /// if the server's backward count has already reached 3, because that check comes first. Being
    /// static, it persists across client requests until that swipe, a later chip error or
    /// ClearTransaction resets it.
    /// </summary>
    public static bool damagedCard = false;
    /// <summary>
    /// Looked at only after damagedCard is found false, when a swipe with service code 2 or 6
    /// arrives. When true, that swipe is sent as BlockedCardFallback and the three card flags are
    /// cleared.
    /// </summary>
    public static bool blockedCard = false;
    /// <summary>
    /// Set by a chip confirmation ending in errorResponseCode CDIV, which also clears the other two
    /// flags. It is third in line after damagedCard and blockedCard, so a swipe with service code 2
    /// or 6 becomes ProblemCardFallback only when neither of those is set.
    /// </summary>
    public static bool problemCard = false;
    /// <summary>
    /// Raised when the reader reports EmvFlowSuspended as 1. While it is true, a cancel key (4E or
    /// 1B) from the display is reported to the client under the ButtonId59 name instead of
    /// ButtonId4E. That remap, or a press of key 59, clears it again.
    /// </summary>
    public static bool cashBack = false;
    /// <summary>
    /// True only while the chip branch of DeviceEventOccurred runs: it is raised on chip detection
    /// and lowered again before that same event finishes, both under syncMessages.
    /// </summary>
    public static bool cardDataFlag = false;
    /// <summary>
    /// Reads the static flag without taking syncMessages. A caller on another thread therefore sees
    /// true only if it reads during the short chip-detection window of a running event.
    /// </summary>
    public bool CardDataFlag()
    {
      return cardDataFlag;
    }

    public Dictionary<string, string> fallbackRequest;

    #region Private Members

    /// <summary>
    /// Null until Start creates it, and null again after Dispose. Every reply to the client goes
    /// through its SendServerResponse, including replies built inside device events, so Start must
    /// have run before any device event is handled. Reader and brand settings such as strReaders,
    /// strAMEX and TFlagActive are static members of its class and are read from the class, not
    /// from this instance.
    /// </summary>
    private PosSdkWebSocketServer m_PosSdkWebSocketServer = null;

    /// <summary>
    /// Copy of the dictionary from the most recent transaction request, taken before any
    /// DisplayText is added. Chip detection reads amount, transactionType and transactionSuperType
    /// from it. The auth, reversal and settlement builders in Utils receive it too, so a
    /// transaction request must arrive before the device reports a card. Each new request replaces
    /// it entirely.
    /// </summary>
    private Dictionary<string, string> m_dssClonePosClientRequest;
    /// <summary>
    /// Static, so DeviceEventOccurred handles one event at a time across every instance, including
    /// while it blocks on the host. HandleWsEvent does not take this lock and can run alongside an
    /// event.
    /// </summary>
    private static object syncMessages = new object();

    #endregion

    /// <summary>
    /// The host's reply to the EMV authorisation request. It is copied before the ConfirmEMV keys
    /// are added, so it holds host fields only. It is null when the host did not answer and again
    /// once a new chip transaction starts at EMV_TRACK2_EQUIV. Its Status value decides between
    /// reversal, decline and settlement when the card's confirmation arrives.
    /// </summary>
    private Dictionary<string, string> authResponseData = null;
    private Dictionary<string, string> authRequestData = null;
    /// <summary>
    /// The EMV_AUTHREQ event, kept for the reversal and settlement builders. It is cleared together
    /// with authResponseData at EMV_TRACK2_EQUIV. If both are still null at confirmation, no
    /// authorisation request was made for the current card, and the decline branch relies on
    /// exactly that.
    /// </summary>
    RENBEREN.Device.Events.DeviceEventArgs emvAuthReqDeviceEvent = null;
    RENBEREN.Device.Events.DeviceEventArgs msdDeviceEvent = null;
    RENBEREN.Device.Events.DeviceEventArgs pinDeviceEvent = null;

    #region Public Methods

    /// <summary>
    /// Start the POS Client Proxy
    /// </summary>
    public PosClientProxy()
    {
      // initialize logging 
      XmlConfigurator.Configure();
      // Logging is configured before this first log call, so the entry already reaches the
      // configured appenders. Construction starts neither the device layer nor the server; Start
      // does both.
      Log.Info("Enter");
    }

    /// <summary>
    /// Order matters here. The device manager is started before the server object exists, so once
    /// the server can hand a client request to HandleWsEvent, device requests have a running
    /// manager to go to. Event subscription is not done here; it happens on each transaction
    /// request in HandleWsEvent.
    /// </summary>
    public void Start()
    {
      Log.Info("before DeviceManager.Instance.StartUp()");
      RENBEREN.DeviceManager.Instance.StartUp();
      Log.Info("after DeviceManager.Instance.StartUp()");
      // Start Web socket server. The server object will begin listening for new
      // incoming connections and invoke the service interface whenever a 
      // request has completely arrived.
      m_PosSdkWebSocketServer = new PosSdkWebSocketServer(this);
      Log.Info("before m_PosSdkWebSocketServer.StartServer();");
      // The field is assigned before StartServer is called. A request handled as soon as the
      // server listens can therefore already use it, both for replies and for ReturnManualMode.
      m_PosSdkWebSocketServer.StartServer();
      Log.Info("after m_PosSdkWebSocketServer.StartServer();");
    }

    /// <summary>
    /// Resets all five static card flags, so the next card starts with no fallback, cash-back or
    /// chip-read state. Instance state such as authResponseData, emvAuthReqDeviceEvent and the
    /// stored client request is left as it is.
    /// </summary>
    public static void ClearTransaction()
    {
      damagedCard = false;
      blockedCard = false;
      problemCard = false;
      cashBack = false;
      cardDataFlag = false;
    }

    /// <summary>
    /// Registers this object with the device manager singleton. DeviceEventOccurred receives
    /// nothing until this has run.
    /// </summary>
    private void SubscribeToEvent()
    {
      RENBEREN.DeviceManager.Instance.SubscribeToEvent(this);
    }

    /// <summary>
    /// Removes this object from the device manager's listeners. HandleWsEvent calls it just before
    /// SubscribeToEvent on every transaction request, and Dispose calls it during teardown.
    /// </summary>
    private void UnSubscribeFromEvent()
    {
      RENBEREN.DeviceManager.Instance.UnSubscribeFromEvent(this);
    }



    /// <summary>
    /// Handle Renberen response callback
    /// </summary>
    /// <param name="sender">Last sender</param>
    /// <param name="e">Response</param>
    public void DeviceEventOccurred(object sender, DeviceEventArgs e)
    {
      // Everything below runs under the static lock. That includes the blocking host calls for
      // authorisation, reversal and settlement, so a slow host holds back every other device event
      // until it answers. The early returns in the brand checks still release the lock, because
      // the lock statement exits on return as well as on normal completion. Replies are built by
      // appending fragments: two spaces, a brace, then key/value pairs whose last closing quote
      // comes from a final "\"}" append.
      lock (syncMessages)
      {
        Log.Info("Enter");

        Log.Info("DM RESPONSE>>>>>EventType:" + e.EventType + "  EventSource:" + e.EventSource + "  ");
        // Only the ERROR and DATA event types produce output. Any other type falls to the empty
        // default and is only logged.
        switch (e.EventType)
        {
          case DeviceConst.EVENT_TYPE_ERROR:
            Log.Info("Process EventType ERROR");
            Log.Info("DM RESPONSE>>>>>Process DeviceConst.EVENT_TYPE_ERROR");
            // Builds the error reply by hand. With EventSource 4, errorCodeType A and
            // errorResponseCode B, the client receives
            // {"EventType":"2","EventSource":"4","ErrorCodeType":"A","ErrorResponseCode":"B"},
            // including the two leading spaces.
            var sbError = new StringBuilder();

            sbError.Append("  ");
            sbError.Append("{");
            sbError.Append("\"EventType\":\"").Append("2\"").Append(',');
            sbError.Append("\"EventSource\":\"").Append(e.EventSource).Append('"').Append(',');
            // Both the errorCodeType and errorResponseCode keys must be in e.Data. Otherwise the
            // indexer throws KeyNotFoundException while the lock is held.
            sbError.Append("\"ErrorCodeType\":\"").Append(e.Data["errorCodeType"]).Append('"').Append(',');
            sbError.Append("\"ErrorResponseCode\":\"").Append(e.Data["errorResponseCode"]);
            sbError.Append("\"}");

            m_PosSdkWebSocketServer.SendServerResponse(sbError.ToString());
            break;
          case DeviceConst.EVENT_TYPE_DATA:
            Log.Info("Process EventType DATA");
            Log.Info("DM RESPONSE>>>>>Process DeviceConst.EVENT_TYPE_DATA");
            // DATA events are dispatched by device: DEVICE_MSR, DEVICE_SCRW, DEVICE_SIGCAP,
            // DEVICE_PINPAD and DEVICE_DISPLAY. Any other source sends nothing to the client.
            switch (e.EventSource)
            {
              case DeviceConst.DEVICE_MSR:
                Log.Info("DM RESPONSE>>>>>DeviceConst.DEVICE_MSR");
                // An MSR event without a Source key is dropped without any reply.
                if (e.Data.ContainsKey("Source"))
                {
                  // Source arrives as text and is parsed as a 16-bit integer to match the
                  // DeviceConst values. Text that is not a number makes Convert.ToInt16 throw
                  // FormatException. SOURCE_CARD_DATA_CLESS, _ME and _MSR share one branch; any
                  // other value sends nothing.
                  int dataSource = Convert.ToInt16(e.Data["Source"]);
                  switch (dataSource)
                  {
                    // A chip was read through the card reader. The device is asked to start the
                    // EMV flow and the client is told the card went in. The later EMV steps come
                    // back as DEVICE_SCRW events and are handled in that case further down.
                    case DeviceConst.SOURCE_CARD_DATA_CHIP:
                      cardDataFlag = true;
                      Log.Info("Chip card detected.");
                      Log.Info("DM RESPONSE>>>>>Chip card detected");
                      // Builds the InitiateEMV request from the stored client request, which must
                      // therefore already exist here. A missing amount falls back to 10.00 and a
                      // missing transactionType to SALE. transactionSuperType is passed on only
                      // when the client sent it.
                      Dictionary<string, string> dict = new Dictionary<string, string>();

                      dict.Add("Request", "InitiateEMV");
                      dict.Add("RequestType", "EMV");
                      if (m_dssClonePosClientRequest.ContainsKey("amount"))
                      {
                        dict.Add("amount", m_dssClonePosClientRequest["amount"]);
                      }
                      else
                      {
                        dict.Add("amount", "10.00");
                      }
                      if (m_dssClonePosClientRequest.ContainsKey("transactionType"))
                      {
                        dict.Add("transactionType", m_dssClonePosClientRequest["transactionType"]);
                      }
                      else
                      {
                        dict.Add("transactionType", "SALE");
                      }
                      if (m_dssClonePosClientRequest.ContainsKey("transactionSuperType"))
                      {
                        dict.Add("transactionSuperType", m_dssClonePosClientRequest["transactionSuperType"]);
                      }

                      // Req repeats the value of RequestType. The ConfigEMV request below is
                      // shaped the same way.
                      dict.Add("Req", "EMV");

                      Log.Info("DM RESPONSE>>>>>sent InitiateEMV Request...");
                      RENBEREN.DeviceManager.Instance.Request("InitiateEMV", dict);
                      // Client message for an inserted chip card:
                      // {"Response":"CardRead","Message":"CardInserted"}. The Message value's
                      // closing quote comes from the final "\"}" append, a pattern every
                      // hand-built reply in this class follows.
                      var sbActive = new StringBuilder();
                      sbActive.Append("  ");
                      sbActive.Append("{");
                      sbActive.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                      sbActive.Append("\"Message\":\"").Append("CardInserted");
                      sbActive.Append("\"}");

                      m_PosSdkWebSocketServer.SendServerResponse(sbActive.ToString());

                      // Lowered before this event ends, so outside readers see cardDataFlag true
                      // only while this branch is running.
                      cardDataFlag = false;

                      // RemoteClient.TCFlag is raised here, at EMV_AUTHREQ, and when display key
                      // 59 is pressed. Nothing in this class lowers it.
                      RemoteClient.TCFlag = true;
                      break;
                    case DeviceConst.SOURCE_CARD_DATA_CLESS:
                    case DeviceConst.SOURCE_CARD_DATA_ME:
                    case DeviceConst.SOURCE_CARD_DATA_MSR:
                      // Card data from a swipe or another non-chip source. Brand acceptance is
                      // checked first. Then Source 67 and 72 are passed straight through. For all
                      // other sources, the service code decides whether the card data is sent or a
                      // ChipCardDetected or NoServiceCode reply goes out instead.
                      Log.Info("MSD detected.");
                      Log.Info("DM RESPONSE>>>>>DeviceConst.SOURCE_CARD_DATA_MSR> MSD detected");
                        if (e.Data.ContainsKey("pan") && !string.IsNullOrEmpty(e.Data["pan"]))
                        {
                            var pan = e.Data["pan"];
                            var CardServices = "unknown";
                            // The brand is chosen by the first PAN digit: 3 is checked against
                            // strAMEX, 4 against strVISA, 2 and 5 against strMC, and 6 against
                            // strDISC. When that setting is the string "0", the matching
                            // NotAccepted reply is sent and the event ends. Other first digits and
                            // accepted brands continue. An empty or missing pan skips the check
                            // entirely.
                            switch (pan.Substring(0, 1))
                            {
                                case "3":
                                    CardServices = "American Express";
                                    if (PosSdkWebSocketServer.strAMEX == "0")
                                    {
                                        var sbAmexError = new StringBuilder();
                                        sbAmexError.Append("  ");
                                        sbAmexError.Append("{");
                                        sbAmexError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                        sbAmexError.Append("\"Message\":\"").Append("AmexNotAccepted");
                                        sbAmexError.Append("\"}");

                                        m_PosSdkWebSocketServer.SendServerResponse(sbAmexError.ToString());
                                        // A return, not a break: DeviceEventOccurred ends here, so
                                        // no card data is sent and the closing Exit log line is
                                        // skipped.
                                        return;
                                   }
                                    break;

                                case "4":
                                    CardServices = "Visa";
                                    if (PosSdkWebSocketServer.strVISA == "0")
                                    {
                                        var sbVisaError = new StringBuilder();
                                        sbVisaError.Append("  ");
                                        sbVisaError.Append("{");
                                        sbVisaError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                        sbVisaError.Append("\"Message\":\"").Append("VisaNotAccepted");
                                        sbVisaError.Append("\"}");

                                        m_PosSdkWebSocketServer.SendServerResponse(sbVisaError.ToString());
                                        return;
                                    }
                                    break;

                                case "2":
                                case "5":
                                    CardServices = "Master Card";
                                    if (PosSdkWebSocketServer.strMC == "0")
                                    {
                                        var sbMCError = new StringBuilder();
                                        sbMCError.Append("  ");
                                        sbMCError.Append("{");
                                        sbMCError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                        sbMCError.Append("\"Message\":\"").Append("MasterNotAccepted");
                                        sbMCError.Append("\"}");

                                        m_PosSdkWebSocketServer.SendServerResponse(sbMCError.ToString());
                                        return;
                                   }
                                    break;

                                case "6":
                                    CardServices = "Discover";
                                    if (PosSdkWebSocketServer.strDISC == "0")
                                    {
                                        var sbDiscoverError = new StringBuilder();
                                        sbDiscoverError.Append("  ");
                                        sbDiscoverError.Append("{");
                                        sbDiscoverError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                        sbDiscoverError.Append("\"Message\":\"").Append("DiscoverNotAccepted");
                                        sbDiscoverError.Append("\"}");

                                        m_PosSdkWebSocketServer.SendServerResponse(sbDiscoverError.ToString());
                                        return;
                                    }
                                    break;
                            }
                        }

                        // Sources 67 and 72 bypass the service-code check. Their card data goes
                        // straight to the client, and the break leaves the Source switch.
                        if (e.Data.ContainsKey("Source"))
                      {
                        // Source is compared as text here. A Source of 67 is reported with
                        // DataType TAP and EventSource 1.
                        if (e.Data["Source"] == "67")
                        {
                          var sbManEnt = new Dictionary<string, string>();
                          sbManEnt.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                          sbManEnt.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                          // An empty track1data is removed from e.Data and left out of the reply,
                          // while a missing one is sent as an empty string. So track1data of ""
                          // gives no track1data key at all, but no key gives "track1data":"".
                          if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                          {
                            e.Data.Remove("track1data");
                          }
                          else
                          {
                            sbManEnt.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                          }
                          sbManEnt.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                          sbManEnt.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                          sbManEnt.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                          sbManEnt.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                          sbManEnt.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                          sbManEnt.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                          sbManEnt.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                          sbManEnt.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                          sbManEnt.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                          sbManEnt.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                          // The serial number keeps everything after its first eight characters,
                          // so SN must be at least eight characters long. A 12-character SN of
                          // 000000001234 becomes 1234.
                          sbManEnt.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                          // Fields the device did not report get fixed fallback values, such as 22
                          // for terminalType and 4 for cardVerification. Every reply therefore
                          // carries the same keys, apart from a dropped empty track1data.
                          sbManEnt.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                          sbManEnt.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4"); 
                          sbManEnt.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                          var sbManEntered = new StringBuilder();
                          sbManEntered.Append("  ");
                          sbManEntered.Append("{");
                          sbManEntered.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                          sbManEntered.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                          // The quote appended after the comma opens the first joined key. With
                          // pan 1234 and serviceCode 201, the body reads
                          // ,"DataType":"TAP","pan":"1234","serviceCode":"201", and so on up to
                          // the expDate value, closed by the final "\"}".
                          sbManEntered.Append("\"DataType\":\"").Append("TAP").Append('"').Append(',').Append('"');
                          // Each entry becomes key":"value, and entries are joined with ",". The
                          // outer quotes around the joined text come from the append before it and
                          // the "\"}" after it.
                          sbManEntered.Append(String.Join("\",\"", sbManEnt.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                          sbManEntered.Append("\"}");

                          m_PosSdkWebSocketServer.SendServerResponse(sbManEntered.ToString());
                          Log.Info("TAP card data sent to client");
                          // Leaves the Source switch, skipping the service-code handling below.
                          break;
                        }
                        else if (e.Data["Source"] == "72")
                        {
                          // Source 72 builds the same field set as Source 67. Only EventSource (72
                          // instead of 1) and DataType (KEYEDIN instead of TAP) differ in the
                          // reply.
                          var sbManEnt = new Dictionary<string, string>();
                          sbManEnt.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                          sbManEnt.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                          if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                          {
                            e.Data.Remove("track1data");
                          }
                          else
                          {
                            sbManEnt.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                          }
                          sbManEnt.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                          sbManEnt.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                          sbManEnt.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                          sbManEnt.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                          sbManEnt.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                          sbManEnt.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                          sbManEnt.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                          sbManEnt.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                          sbManEnt.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                          sbManEnt.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                          sbManEnt.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                          sbManEnt.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                          sbManEnt.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                          sbManEnt.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                          var sbManEntered = new StringBuilder();
                          sbManEntered.Append("  ");
                          sbManEntered.Append("{");
                          sbManEntered.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                          sbManEntered.Append("\"EventSource\":\"").Append("72").Append('"').Append(',');
                          sbManEntered.Append("\"DataType\":\"").Append("KEYEDIN").Append('"').Append(',').Append('"');
                          sbManEntered.Append(String.Join("\",\"", sbManEnt.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                          sbManEntered.Append("\"}");

                          m_PosSdkWebSocketServer.SendServerResponse(sbManEntered.ToString());
                          Log.Info("KEYEDIN card data sent to client");
                          break;
                        }
                      }

                      // Every other source needs a service code, and only its first digit is used.
                      // It is taken from serviceCode, else from track 2, else from track 1. The
                      // first non-empty source wins, even if a later one would give a different
                      // digit.
                      if (e.Data.ContainsKey("serviceCode") || e.Data.ContainsKey("track2data") || e.Data.ContainsKey("track1data"))
                      {
                        var serviceCode = "";
                        if (e.Data.ContainsKey("serviceCode") && !string.IsNullOrEmpty(e.Data["serviceCode"]))
                        {
                          serviceCode = e.Data["serviceCode"].Substring(0, 1);
                        }
                        else if (e.Data.ContainsKey("track2data") && !string.IsNullOrEmpty(e.Data["track2data"]))
                        {
                          var track2data = e.Data["track2data"];
                          int index = track2data.IndexOf("=");
                          // Reads the character five places after the first '='. For track 2 text
                          // 12345678=29012010000, the '=' is at index 8, so index 13 is read and
                          // the digit is 2. If there is no '=', IndexOf gives -1 and the fifth
                          // character of the track is read instead.
                          serviceCode = track2data.Substring(index + 5, 1);
                        }
                        else if (e.Data.ContainsKey("track1data") && !string.IsNullOrEmpty(e.Data["track1data"]))
                        {
                          var track1data = e.Data["track1data"];
                          var lastindex = track1data.LastIndexOf("^");

                          // Same offset, counted from the last '^'. In %B1234^NAME/X^2901201 the
                          // last '^' is at index 13, so index 18 is read, giving 2.
                          serviceCode = track1data.Substring(lastindex + 5, 1);
                        }
                        else
                        {
                          // Reached when at least one of the three keys exists but every one
                          // present is empty. The client is asked to try again, and the break
                          // leaves the Source switch.
                          var sbFallback = new StringBuilder();
                          sbFallback.Append("  ");
                          sbFallback.Append("{");
                          sbFallback.Append("\"Response\":\"").Append("NoServiceCode").Append('"').Append(',');
                          sbFallback.Append("\"Message\":\"").Append("Service Code Empty - Try again!");
                          sbFallback.Append("\"}");
                          m_PosSdkWebSocketServer.SendServerResponse(sbFallback.ToString());
                          break;
                        }

                        // Filled by at most one branch below. Each branch adds every key once, so
                        // a second fill would throw on the duplicate Add.
                        var sbFallb = new Dictionary<string, string>();
                        // Switches on the first service-code digit. 2 and 6 go through the
                        // fallback rules; 1, 5 and 7 always send the card data as MSD; any other
                        // digit gets a NoServiceCode reply.
                        switch (serviceCode)
                        {
                          #region fallback
                          case "2":
                          case "6":
                            // Checked before the card flags. Once ReturnBackwardCount reaches 3,
                            // the swipe is accepted as BackwardCardFallback whatever the flags
                            // say, and the flags are then cleared.
                            if (m_PosSdkWebSocketServer.ReturnBackwardCount() >= 3)
                            {
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbBackFallback = new StringBuilder();
                              sbBackFallback.Append("  ");
                              sbBackFallback.Append("{");
                              sbBackFallback.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbBackFallback.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbBackFallback.Append("\"DataType\":\"").Append("BackwardCardFallback").Append('"').Append(',').Append('"');
                              sbBackFallback.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbBackFallback.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbBackFallback.ToString());
                              Log.Info("BackwardCardFallback card data sent to client");

                              // Clearing the flags after the send makes the fallback apply to this
                              // one swipe. The next swipe of a 2 or 6 card is judged afresh.
                              damagedCard = false;
                              blockedCard = false;
                              problemCard = false;
                            }
                            else if (damagedCard)
                            {
                              // damagedCard was set by an earlier CNSUP chip result, so this swipe
                              // is sent as DamagedCardFallback.
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbdamaged = new StringBuilder();
                              sbdamaged.Append("  ");
                              sbdamaged.Append("{");
                              sbdamaged.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbdamaged.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbdamaged.Append("\"DataType\":\"").Append("DamagedCardFallback").Append('"').Append(',').Append('"');
                              sbdamaged.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbdamaged.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbdamaged.ToString());
                              Log.Info("DamagedCardFallback card data sent to client");

                              damagedCard = false;
                              blockedCard = false;
                              problemCard = false;
                            }
                            else if (blockedCard)
                            {
                              // BlockedCardFallback: same field list as the damaged-card branch;
                              // the reply differs only in DataType.
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbblocked = new StringBuilder();
                              sbblocked.Append("  ");
                              sbblocked.Append("{");
                              sbblocked.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbblocked.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbblocked.Append("\"DataType\":\"").Append("BlockedCardFallback").Append('"').Append(',').Append('"');
                              sbblocked.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbblocked.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbblocked.ToString());
                              Log.Info("BlockedCardFallback card data sent to client");

                              damagedCard = false;
                              blockedCard = false;
                              problemCard = false;
                            }
                            else if (problemCard)
                            {
                              // ProblemCardFallback after an earlier CDIV chip result. The flags
                              // are cleared afterwards, as in the other fallback branches.
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbProblem = new StringBuilder();
                              sbProblem.Append("  ");
                              sbProblem.Append("{");
                              sbProblem.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbProblem.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbProblem.Append("\"DataType\":\"").Append("ProblemCardFallback").Append('"').Append(',').Append('"');
                              sbProblem.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbProblem.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbProblem.ToString());
                              Log.Info("ProblemCardFallback card data sent to client");

                              problemCard = false;
                              blockedCard = false;
                              damagedCard = false;
                            }
                            else if (PosSdkWebSocketServer.strReaders == "MH")
                            {
                              // No card flag is set, so strReaders decides. For MH the card data
                              // is still sent as plain MSD, and the flags, already false, are not
                              // touched.
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbMSD = new StringBuilder();
                              sbMSD.Append("  ");
                              sbMSD.Append("{");
                              sbMSD.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbMSD.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbMSD.Append("\"DataType\":\"").Append("MSD").Append('"').Append(',').Append('"');
                              sbMSD.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbMSD.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbMSD.ToString());
                              Log.Info("MSD card data sent to client");
                            }
                            else if (PosSdkWebSocketServer.strReaders == "M" || PosSdkWebSocketServer.strReaders == "MC")
                            {
                              // Reader settings M and MC also send the swipe as MSD, with a reply
                              // identical to the MH branch.
                              sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                              sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                              if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                              {
                                e.Data.Remove("track1data");
                              }
                              else
                              {
                                sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                              }
                              sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                              sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                              sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                              sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                              sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                              sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                              sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                              sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                              sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                              sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                              sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                              sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                              sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                              sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                              var sbMSD = new StringBuilder();
                              sbMSD.Append("  ");
                              sbMSD.Append("{");
                              sbMSD.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                              sbMSD.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                              sbMSD.Append("\"DataType\":\"").Append("MSD").Append('"').Append(',').Append('"');
                              sbMSD.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                              sbMSD.Append("\"}");

                              m_PosSdkWebSocketServer.SendServerResponse(sbMSD.ToString());
                              Log.Info("MSD card data sent to client");
                            }
                            else
                            {
                              // Any other strReaders value refuses the swipe of a 2 or 6 card with
                              // a ChipCardDetected reply and sends no card data.
                              var sbFallback = new StringBuilder();
                              sbFallback.Append("  ");
                              sbFallback.Append("{");
                              sbFallback.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                              sbFallback.Append("\"Message\":\"").Append("ChipCardDetected");
                              sbFallback.Append("\"}");
                              m_PosSdkWebSocketServer.SendServerResponse(sbFallback.ToString());
                            }
                          #endregion
                            break;
                          case "1":
                          case "5":
                          case "7":
                            // Service codes starting with 1, 5 or 7 are sent as MSD without
                            // looking at the card flags, which stay as they are.
                            sbFallb.Add("pan", e.Data.ContainsKey("pan") ? e.Data["pan"] : "");
                            sbFallb.Add("serviceCode", e.Data.ContainsKey("serviceCode") ? e.Data["serviceCode"] : "");
                            if (e.Data.ContainsKey("track1data") && string.IsNullOrEmpty(e.Data["track1data"]))
                            {
                              e.Data.Remove("track1data");
                            }
                            else
                            {
                              sbFallb.Add("track1data", e.Data.ContainsKey("track1data") ? e.Data["track1data"] : "");
                            }
                            sbFallb.Add("track2data", e.Data.ContainsKey("track2data") ? e.Data["track2data"] : "");
                            sbFallb.Add("pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "");
                            sbFallb.Add("pin", e.Data.ContainsKey("pin") ? e.Data["pin"] : "");
                            sbFallb.Add("KSN", e.Data.ContainsKey("ksn") ? e.Data["ksn"] : "");
                            sbFallb.Add("trackData", e.Data.ContainsKey("encryptedData") ? e.Data["encryptedData"] : "");
                            sbFallb.Add("posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK");
                            sbFallb.Add("posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010");
                            sbFallb.Add("terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA");
                            sbFallb.Add("terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000");
                            sbFallb.Add("emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN");
                            sbFallb.Add("serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "");
                            sbFallb.Add("terminalType", e.Data.ContainsKey("terminalType") ? e.Data["terminalType"] : "22");
                            sbFallb.Add("cardVerification", e.Data.ContainsKey("cardVerification") ? e.Data["cardVerification"] : "4");
                            sbFallb.Add("expDate", e.Data.ContainsKey("expDate") ? e.Data["expDate"] : "");

                            var sbMsdData = new StringBuilder();
                            sbMsdData.Append("  ");
                            sbMsdData.Append("{");
                            sbMsdData.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                            sbMsdData.Append("\"EventSource\":\"").Append("1").Append('"').Append(',');
                            sbMsdData.Append("\"DataType\":\"").Append("MSD").Append('"').Append(',').Append('"');
                            sbMsdData.Append(String.Join("\",\"", sbFallb.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                            sbMsdData.Append("\"}");

                            m_PosSdkWebSocketServer.SendServerResponse(sbMsdData.ToString());
                            Log.Info("MSD card data sent to client");
                            break;
                          default:
                            // Reached with a first character outside 1, 2, 5, 6 and 7, such as 3
                            // or a letter. The reply matches the one for an empty service code.
                            Log.Warn("Unknown source of data!");
                            Log.Warn("serviceCode is empty");
                            var sbNoHit = new StringBuilder();
                            sbNoHit.Append("  ");
                            sbNoHit.Append("{");
                            sbNoHit.Append("\"Response\":\"").Append("NoServiceCode").Append('"').Append(',');
                            sbNoHit.Append("\"Message\":\"").Append("Service Code Empty - Try again!");
                            sbNoHit.Append("\"}");
                            m_PosSdkWebSocketServer.SendServerResponse(sbNoHit.ToString());
                            break;
                        }
                      }
                      else
                      {
                        // None of serviceCode, track2data or track1data exists in e.Data, so no
                        // service code can be derived at all.
                        var sbFallback = new StringBuilder();
                        sbFallback.Append("  ");
                        sbFallback.Append("{");
                        sbFallback.Append("\"Response\":\"").Append("NoServiceCode").Append('"').Append(',');
                        sbFallback.Append("\"Message\":\"").Append("Track1, Track2 and Service Code Empty - Try again!");
                        sbFallback.Append("\"}");
                        m_PosSdkWebSocketServer.SendServerResponse(sbFallback.ToString());
                      }
                      break;
                  }
                }
                break;
              // Smart card reader events carry their EMV step in DataSubType. Events without it
              // are ignored.
              case DeviceConst.DEVICE_SCRW:
                if (!e.Data.ContainsKey("DataSubType"))
                {
                  break;
                }
                // DataSubType is parsed again for each comparison below. A non-numeric value
                // throws FormatException here, before any step is handled.
                Log.Info("EMV data available: " + Convert.ToInt16(e.Data["DataSubType"]));
                Log.Debug("DM RESPONSE>>>>>EMV data available DeviceConst.DEVICE_SCRW: " + Convert.ToInt16(e.Data["DataSubType"]));
                // EmvFlowSuspended is checked for every subtype, before the subtype chain, so it
                // can accompany any step.
                if (e.Data.ContainsKey("EmvFlowSuspended"))
                {
                  if (e.Data["EmvFlowSuspended"] == "1")
                  {
                    var sbEmvFlow = new StringBuilder();
                    sbEmvFlow.Append("  ");
                    sbEmvFlow.Append("{");
                    sbEmvFlow.Append("\"Response\":\"").Append("EmvFlow").Append('"').Append(',');
                    sbEmvFlow.Append("\"Message\":\"").Append("EmvFlowSuspended");
                    sbEmvFlow.Append("\"}");
                    m_PosSdkWebSocketServer.SendServerResponse(sbEmvFlow.ToString());
                    // From now until a display key clears it, cancel keys are reported to the
                    // client under the ButtonId59 name.
                    cashBack = true;
                  }
                }

                if (Convert.ToInt16(e.Data["DataSubType"]) == DeviceConst.EMV_CARD_STATUS)
                {
                  Log.Info("Card Status Event");
                  Log.Info("DM RESPONSE>>>>>DEVICE_SCRW>DeviceConst.EMV_CARD_STATUS");
                }
                else if (Convert.ToInt16(e.Data["DataSubType"]) == DeviceConst.EMV_TRACK2_EQUIV)
                {
                  // Start of a new chip card's data. The saved authorisation event and reply from
                  // any earlier card are dropped, so the confirmation decisions later only see
                  // this card's host exchange.
                  Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW - EMV_TRACK2_EQUIV");
                  this.emvAuthReqDeviceEvent = null;
                  this.authResponseData = null;
                  this.authRequestData = null;


                  var sbEmvInitialData = new StringBuilder();
                  sbEmvInitialData.Append("  ");
                  sbEmvInitialData.Append("{");
                  sbEmvInitialData.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                  sbEmvInitialData.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                  sbEmvInitialData.Append("\"DataType\":\"").Append("InitialEMVData").Append('"').Append(',').Append('"');
                  // Every key in e.Data is passed through, not a fixed set as in the swipe
                  // replies.
                  sbEmvInitialData.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                  sbEmvInitialData.Append("\"}");

                  string response = sbEmvInitialData.ToString();

                  // Turns the first bracketed value from a quoted string into a bare array. It
                  // deletes the quote before the first '[' and then, in the shortened text, the
                  // quote after the first ']'. For example "list":"[a]","x":"1" becomes
                  // "list":[a],"x":"1". Only one pair is changed. The '[' can never sit at index
                  // 0, because the reply begins with two spaces and a brace.
                  int position = response.IndexOf("[");
                  if (position != -1)
                  {
                    response = response.Remove(position - 1, 1);
                  }

                  position = response.IndexOf("]");
                  if (position != -1)
                  {
                    response = response.Remove(position + 1, 1);
                  }

                  m_PosSdkWebSocketServer.SendServerResponse(response);
                }
                else if (Convert.ToInt16(e.Data["DataSubType"]) == DeviceConst.EMV_USCDBTAID)
                {
                  //for setting AID
                  if (e.Data != null)
                  {
                    // The reader reported its debit AID setting. The reply goes back to the device
                    // as a ConfigEMV request that carries the AID, when present, together with a
                    // CVMBypass choice.
                    var EmvConfigData = new Dictionary<string, string>
                    {
                    };
                    var sbEmvConfig = new StringBuilder();

                    if (e.Data.ContainsKey("USDBTAID"))
                    {
                      sbEmvConfig.Append("US Common Debit AID: ").Append(e.Data["USDBTAID"]).Append('\n');
                      EmvConfigData.Add("USDBTAID", e.Data["USDBTAID"]);
                    }

                    if (e.Data.ContainsKey("serialNumber"))
                      sbEmvConfig.Append("SerialNumber: ").Append(e.Data["serialNumber"]).Append('\n');
                    if (e.Data.ContainsKey("USDBTAIDFlag"))
                      sbEmvConfig.Append("USCDBTAIDFlag: ").Append(e.Data["USDBTAIDFlag"]).Append('\n');

                    // ConfigEMV carries Request, RequestType and Req in the same way as the
                    // InitiateEMV request above.
                    EmvConfigData.Add("Request", "ConfigEMV");
                    EmvConfigData.Add("RequestType", "EMV");
                    // CVMBypass is False only when USDBTAID equals one of the four listed values.
                    // It is True otherwise, including when the key is missing.
                    if (e.Data.ContainsKey("USDBTAID") &&
                      (e.Data["USDBTAID"].ToString() == "A0000000980840" ||
                      e.Data["USDBTAID"].ToString() == "A0000000043060" ||
                      e.Data["USDBTAID"].ToString() == "A0000000042203" ||
                      e.Data["USDBTAID"].ToString() == "A0000006200620"))
                    {
                      EmvConfigData.Add("CVMBypass", "False");
                    }
                    else
                    {
                      EmvConfigData.Add("CVMBypass", "True");
                    }
                    EmvConfigData.Add("Req", "EMV");
                    // Sent straight back to the device; the client receives nothing for this step.
                    RENBEREN.DeviceManager.Instance.Request("ConfigEMV", EmvConfigData);
                  }
                }
                else if (Convert.ToInt16(e.Data["DataSubType"]) == DeviceConst.EMV_AUTHREQ)
                {
                  // The card asks for online authorisation. The request is shown to the client and
                  // sent to the host. The host's answer, or a fixed 8A value when none arrives, is
                  // returned to the device as ConfirmEMV.
                  RemoteClient.TCFlag = true;
                  Log.Info("DeviceEvent type: DEVICE_SCRW - EMV_AUTHREQ");
                  Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW> EMV_AUTHREQ");
                  // Kept for the reversal and settlement builders used when EMV_CONFIRM_RESP
                  // arrives.
                  emvAuthReqDeviceEvent = e;
                  var authRequestJson = Utils.CreateEMVAuthRequestJson(3, m_dssClonePosClientRequest, e);
                  var sbAuthReqEmvPin = new StringBuilder();
                  sbAuthReqEmvPin.Append("  ");
                  sbAuthReqEmvPin.Append("{");
                  sbAuthReqEmvPin.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                  sbAuthReqEmvPin.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                  sbAuthReqEmvPin.Append("\"DataType\":\"").Append("AuthRequest").Append('"').Append(',');
                  // Append(string, start, count) copies the builder's JSON without its opening
                  // brace, merging its fields into the envelope. If authRequestJson is {"a":"1"},
                  // the client gets
                  // {"EventType":"1","EventSource":"2","DataType":"AuthRequest","a":"1"}.
                  sbAuthReqEmvPin.Append(authRequestJson, 1, authRequestJson.Length - 1);

                  m_PosSdkWebSocketServer.SendServerResponse(sbAuthReqEmvPin.ToString());

                  // Loops until no other host call holds TFlagActive, then claims it for the
                  // duration of SendRequest. The flag is released right after the call returns,
                  // and the same wait-and-claim surrounds every host call in this class.
                  while (PosSdkWebSocketServer.TFlagActive) { }

                  PosSdkWebSocketServer.TFlagActive = true;
                  Log.Info("EMVAuthRequest: Sending Request to  remote");
                  // SendRequest hands back the host reply as a dictionary or null. Null is handled
                  // just below.
                  Dictionary<string, string> authResponse = RemoteClient.SendRequest(authRequestJson);
                  PosSdkWebSocketServer.TFlagActive = false;
                  Log.Info("EMVAuthRequest: received response from  remote");
                  // e.Data must contain cardVerification here. Otherwise the indexer throws
                  // KeyNotFoundException, after the host has already been called.
                  Log.Info("DM RESPONSE>>> CardVerification>> " + e.Data["cardVerification"].ToString());
                  // No host answer: authResponseData stays null, which later steers the
                  // confirmation into the decline paths. The device gets key 8A set to Z3.
                  if (authResponse == null)
                  {
                    Log.Info("DM RESPONSE>>>>>Authorization response not received");
                    this.authResponseData = null;
                    authResponse = new Dictionary<string, string>();
                    authResponse.Add("8A", "Z3");
                  }
                  else
                  {
                    Log.Info("DM RESPONSE>>>>>Authorization response received");
                    // Copied before Request, RequestType and possibly 8A are added below, so the
                    // saved reply contains host fields only.
                    this.authResponseData = new Dictionary<string, string>(authResponse);
                  }

                  // The reply dictionary doubles as the ConfirmEMV request. Request and
                  // RequestType are added to the host's fields, so the device receives both in one
                  // call.
                  authResponse.Add("Request", "ConfirmEMV");
                  authResponse.Add("RequestType", "EMV");

                  // When the host marks the reply downgraded with 1, 8A is set from Status: 00 for
                  // Status 1, 05 for anything else. Add throws ArgumentException if the host reply
                  // already carries its own 8A key.
                  if (authResponse.ContainsKey("downgraded") && !string.IsNullOrEmpty(authResponse["downgraded"]) && authResponse["downgraded"].Equals("1"))
                  {
                    if (authResponse.ContainsKey("Status") && !string.IsNullOrEmpty(authResponse["Status"]) && authResponse["Status"].Equals("1"))
                    {
                      authResponse.Add("8A", "00");
                    }
                    else
                    {
                      authResponse.Add("8A", "05");
                    }
                  }

                  // The device's final decision comes back later as an EMV_CONFIRM_RESP event.
                  RENBEREN.DeviceManager.Instance.Request("ConfirmEMV", authResponse);
                }
                else if (Convert.ToInt16(e.Data["DataSubType"]) == DeviceConst.EMV_CONFIRM_RESP)
                {
                    // The card's final decision. The branches below combine outcome,
                    // confirmationResponseCode (E, D, A or C) and the saved host Status. From
                    // these they choose the client messages, whether a reversal goes to the host,
                    // or whether a settlement is sent. E is handled first, then D cases by how
                    // much host contact there was, then approval.
                    Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW> EMV_CONFIRM_RESP");
                    var sbEmvConfirmRespon = new StringBuilder();
                    sbEmvConfirmRespon.Append("  ");
                    sbEmvConfirmRespon.Append("{");
                    sbEmvConfirmRespon.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                    sbEmvConfirmRespon.Append("\"EventSource\":\"").Append("6").Append('"').Append(',');
                    sbEmvConfirmRespon.Append("\"DataType\":\"").Append("EMVConfirmResponse").Append('"').Append(',').Append('"');
                    sbEmvConfirmRespon.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                    sbEmvConfirmRespon.Append("\"}");

                    // The full reply built above goes only to the debug log. The client gets the
                    // specific messages chosen below.
                    Log.Debug("EMV_CONFIRM_RESP>>>" + sbEmvConfirmRespon.ToString());

                    // outcome stays Unknown when the device omits it. That value matches none of
                    // the comparisons below except the not-APPROVED test.
                    var outcome = "Unknown";
                    var reverseReason = "";
                    var nmiCode = "";
                    var prevAuthCode = "";
                    var cardResponseCode = "";
                    if (e.Data.ContainsKey("outcome"))
                    {
                        outcome = e.Data["outcome"];
                    }
                    // Picks the reversal code from the card result and host Status, using exact,
                    // case-sensitive matches. Not approved with E and Status 1 or 3 gives 2.
                    // Declined with D and Status 3 gives 5. Declined with D and Status 1 gives 3.
                    // Not approved with D and Status 1, and every other combination, give 0. The
                    // reason is Void in every case.
                    if (outcome == "Not approved" && e.Data.ContainsKey("confirmationResponseCode") && !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                        (e.Data["confirmationResponseCode"].Equals("E")) && authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                        (authResponseData["Status"].Equals("1") || authResponseData["Status"].Equals("3")))
                    {
                        reverseReason = "Void";
                        nmiCode = "2";
                    }
                    else if (outcome == "Declined" && e.Data.ContainsKey("confirmationResponseCode") && !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                      (e.Data["confirmationResponseCode"].Equals("D")) && authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                      (authResponseData["Status"].Equals("3")))
                    {
                        reverseReason = "Void";
                        nmiCode = "5";
                    }
                    else if (outcome == "Declined" && e.Data.ContainsKey("confirmationResponseCode") && !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                      (e.Data["confirmationResponseCode"].Equals("D")) && authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                      (authResponseData["Status"].Equals("1")))
                    {
                        reverseReason = "Void";
                        nmiCode = "3";
                    }
                    else if (outcome == "Not approved" && e.Data.ContainsKey("confirmationResponseCode") && !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                      (e.Data["confirmationResponseCode"].Equals("D")) && authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                      (authResponseData["Status"].Equals("1")))
                    {
                        reverseReason = "Void";
                        nmiCode = "0";
                    }
                    else
                    {
                        reverseReason = "Void";
                        nmiCode = "0";
                    }

                    if (authResponseData != null)
                    {
                        // The host Status, reported to the client as AuthStatusCode. It is 0 when
                        // there was no reply or the reply had no Status.
                        prevAuthCode = authResponseData.ContainsKey("Status") ? authResponseData["Status"] : "0";
                    }
                    else
                    {
                        prevAuthCode = "0";
                    }

                    // confirmationResponseCode must be present from here on, because the indexer
                    // throws without it. The ContainsKey checks that follow therefore only guard
                    // against empty values.
                    cardResponseCode = e.Data["confirmationResponseCode"];

                    // E: the card ended the flow with an error. Known errorResponseCode values
                    // update the card flags and send a specific reply. A generic
                    // TransactionCancelled reply always follows. A reversal is sent afterwards
                    // when the outcome is Not approved and the host Status was 1 or 3.
                    if (e.Data.ContainsKey("confirmationResponseCode") &&
                    !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) && e.Data["confirmationResponseCode"].Equals("E"))
                    {
                        Log.Error("EMV Error ErrorResponseCode: " + (e.Data.ContainsKey("errorResponseCode") ? e.Data["errorResponseCode"] : "Unknown"));
                        var sbEmvError = new StringBuilder();
                        // errorResponseCode holds one value, so at most one of the following
                        // blocks appends to sbEmvError. CNSUP marks the card damaged, so its next
                        // 2 or 6 swipe goes to DamagedCardFallback. The exception is when tagsList
                        // contains the checked brand text: then cardType is filled and the flag is
                        // cleared instead.
                        if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("CNSUP"))
                        {
                            var cardType = "";
                            if (e.Data.ContainsKey("tagsList") && !string.IsNullOrEmpty(e.Data["tagsList"]) && e.Data["tagsList"].LastIndexOf("VISA") != -1)
                            {
                                cardType = "Visa";
                                damagedCard = false;//if this was set to true, fallback message is shown repeatedly.          
                            }
                            else
                            {
                                damagedCard = true;
                            }
                            sbEmvError.Append("  ");
                            sbEmvError.Append("{");
                            sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            sbEmvError.Append("\"Message\":\"").Append("DamagedChipCard").Append('"').Append(',');
                            sbEmvError.Append("\"cardType\":\"").Append(cardType);
                            sbEmvError.Append("\"}");

                            m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());
                        }
                        // CABLK clears damagedCard and tells the client the card is blocked.
                        // blockedCard itself is not changed here.
                        if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("CABLK"))
                        {
                            damagedCard = false;
                            sbEmvError.Append("  ");
                            sbEmvError.Append("{");
                            sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            sbEmvError.Append("\"Message\":\"").Append("CardBlocked");
                            sbEmvError.Append("\"}");

                            m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());
                        }

                        // CDIV makes problemCard the only flag that is set, so the card's next
                        // swipe with service code 2 or 6 becomes ProblemCardFallback.
                        if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("CDIV"))
                        {
                            problemCard = true;
                            damagedCard = false;
                            blockedCard = false;
                            sbEmvError.Append("  ");
                            sbEmvError.Append("{");
                            sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            sbEmvError.Append("\"Message\":\"").Append("CardProblem");
                            sbEmvError.Append("\"}");

                            m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());
                        }
						// CAN clears all card flags and passes every e.Data field along with the
						// message. The first bracketed value gets the same quote removal as in
						// InitialEMVData.
						if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("CAN"))
						{
							problemCard = false;
							damagedCard = false;
							blockedCard = false;
							sbEmvError.Append("  ");
							sbEmvError.Append("{");
							sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
							sbEmvError.Append("\"Message\":\"").Append("TransactionCancelled").Append('"').Append(',').Append('"');
							sbEmvError.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
							sbEmvError.Append("\"}");

							string response = sbEmvError.ToString();

							int position = response.IndexOf("[");
							if (position != -1)
							{
								response = response.Remove(position - 1, 1);
							}

							position = response.IndexOf("]");
							if (position != -1)
							{
								response = response.Remove(position + 1, 1);
							}
							m_PosSdkWebSocketServer.SendServerResponse(response);
						}
						// UITMO clears the flags in the same way and reports EntryTimeout with all
						// e.Data fields.
						if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("UITMO"))
                        {
                            problemCard = false;
                            damagedCard = false;
                            blockedCard = false;
                            sbEmvError.Append("  ");
                            sbEmvError.Append("{");
                            sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            sbEmvError.Append("\"Message\":\"").Append("EntryTimeout").Append('"').Append(',').Append('"');
                            sbEmvError.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                            sbEmvError.Append("\"}");

                            string response = sbEmvError.ToString();

                            int position = response.IndexOf("[");
                            if (position != -1)
                            {
                                response = response.Remove(position - 1, 1);
                            }

                            position = response.IndexOf("]");
                            if (position != -1)
                            {
                                response = response.Remove(position + 1, 1);
                            }
                            m_PosSdkWebSocketServer.SendServerResponse(response);
                        }
                        // CRPRE only clears the flags; the client gets just the generic reply
                        // below.
                        if (e.Data.ContainsKey("errorResponseCode") && !string.IsNullOrEmpty(e.Data["errorResponseCode"]) && e.Data["errorResponseCode"].Equals("CRPRE"))
                        {
                            problemCard = false;
                            damagedCard = false;
                            blockedCard = false;
                        }

                        // A fresh builder, so none of the specific text above is repeated. This
                        // TransactionCancelled reply goes out for every E result, after any
                        // specific one, and passes through JsonHelper.FixJson rather than the
                        // bracket edit.
                        sbEmvError = new StringBuilder();
                        sbEmvError.Append("  ");
                        sbEmvError.Append("{");
                        sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        sbEmvError.Append("\"Message\":\"").Append("TransactionCancelled").Append('"').Append(',').Append('"');
                        sbEmvError.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                        sbEmvError.Append("\"}");

                        m_PosSdkWebSocketServer.SendServerResponse(JsonHelper.FixJson(sbEmvError.ToString()));


                        // Case-insensitive check: a Not approved card result after host Status 1
                        // or 3 is reversed at the host. For outcome spelled exactly Not approved,
                        // the code chosen above is 2.
                        if (string.Compare(outcome, "Not approved", true) == 0 &&
                            authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                            (authResponseData["Status"].Equals("1") || authResponseData["Status"].Equals("3")))
                        {
                            // The flag is waited on here and again before the host call below. It
                            // is claimed only at the second wait.
                            while (PosSdkWebSocketServer.TFlagActive) { }

                            Log.Info("Processing reversal");
                            // Builds the reversal from the stored client request, the saved
                            // EMV_AUTHREQ event and host reply, plus the reason and code picked
                            // earlier.
                            var reversalRequestJson = Utils.CreateEMVReversalRequestJson(3, m_dssClonePosClientRequest, emvAuthReqDeviceEvent, authResponseData, reverseReason, nmiCode);
                            var sbReversEmv = new StringBuilder();
                            sbReversEmv.Append("  ");
                            sbReversEmv.Append("{");
                            sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                            sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                            sbReversEmv.Append("\"DataType\":\"").Append("ReversalRequest").Append('"').Append(',');
                            // Shown to the client before the host call, with the reversal JSON's
                            // fields merged into the envelope as for AuthRequest.
                            sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                            m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());

                            while (PosSdkWebSocketServer.TFlagActive) { }

                            PosSdkWebSocketServer.TFlagActive = true;
                            Log.Info("ReversalRequest: Sent to remote");
                            Dictionary<string, string> authResp = RemoteClient.SendRequest(reversalRequestJson);
                            PosSdkWebSocketServer.TFlagActive = false;
                            Log.Info("ReversalRequest: received response from  remote");
                            bool SendFail = false;
                            // No reply sends ReversalFailed. Status 1 with a non-empty Stin sends
                            // ReversalCompleted. Any other Status with a Stin saves the request as
                            // an unsent file named UnSentReversal- plus the Stin, then sends
                            // ReversalFailed. No Stin sends ReversalFailed without saving
                            // anything. For example, Status 0 with Stin 77 writes
                            // UnSentReversal-77.
                            if (authResp != null)
                            {
                                string responseStatus = (authResp.ContainsKey("Status") && !string.IsNullOrEmpty(authResp["Status"])) ? authResp["Status"] : string.Empty;
                                string reversalSTIN = (authResp.ContainsKey("Stin") && !string.IsNullOrEmpty(authResp["Stin"])) ? authResp["Stin"] : string.Empty;
                                if (responseStatus != "1" && reversalSTIN != string.Empty)
                                {
                                    Log.Info("Reversal response is not 1, place reversal data into UnSentFile folder");
                                    // UnsentFilesManager receives the exact JSON that was sent to
                                    // the host, under a name built from the host's Stin.
                                    UnsentFilesManager.CreateUnsentFile(string.Format("UnSentReversal-{0}", reversalSTIN), reversalRequestJson);
                                }
                                // Success needs both Status 1 and a non-empty Stin. Status 1
                                // without a Stin is reported as ReversalFailed.
                                if (responseStatus == "1" && reversalSTIN != string.Empty)
                                {
                                    sbReversEmv.Clear();
                                    sbReversEmv.Append("  ");
                                    sbReversEmv.Append("{");
                                    sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                    sbReversEmv.Append("\"DataType\":\"").Append("ReversalCompleted").Append('"').Append(',');
                                    sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                    m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                }
                                else
                                    SendFail = true;
                            }
                            else
                                SendFail = true;
                            // The failure reply carries the same reversal fields as the
                            // ReversalRequest shown earlier.
                            if (SendFail)
                            {
                                sbReversEmv.Clear();
                                sbReversEmv.Append("  ");
                                sbReversEmv.Append("{");
                                sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                sbReversEmv.Append("\"DataType\":\"").Append("ReversalFailed").Append('"').Append(',');
                                sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                            }
                        }
                    }
                    else
                    {
                        // Non-E card results that are not APPROVED, after host Status 1 or 3, are
                        // reversed; with E excluded above, this means D. Using the table above,
                        // Declined with Status 3 gives code 5, Declined with Status 1 gives 3, and
                        // other outcome spellings give 0.
                        if (string.Compare(outcome, "APPROVED", true) != 0 && e.Data.ContainsKey("confirmationResponseCode") &&
                            !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                            (e.Data["confirmationResponseCode"].Equals("E") || e.Data["confirmationResponseCode"].Equals("D")) &&
                            authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                            (authResponseData["Status"].Equals("1") || authResponseData["Status"].Equals("3")))
                        {

                                Log.Info("SDK RESPONSE>>><<Approved Online but Declined at Pinpad OR Request Timed Out: CreateEMVReversalRequestJson>>");

                                // TFlagActive is awaited only once on this path, just before the
                                // host call.
                                var reversalRequestJson = Utils.CreateEMVReversalRequestJson(3, m_dssClonePosClientRequest, emvAuthReqDeviceEvent, authResponseData, reverseReason, nmiCode);
                                var sbReversEmv = new StringBuilder();
                                sbReversEmv.Append("  ");
                                sbReversEmv.Append("{");
                                sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                sbReversEmv.Append("\"DataType\":\"").Append("ReversalRequest").Append('"').Append(',');
                                sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());

                                while (PosSdkWebSocketServer.TFlagActive) { }

                                PosSdkWebSocketServer.TFlagActive = true;
                                Log.Info("ReversalRequest: Sent to remote");
                                Dictionary<string, string> authResp = RemoteClient.SendRequest(reversalRequestJson);
                                PosSdkWebSocketServer.TFlagActive = false;
                                Log.Info("ReversalRequest: received response from  remote");
                                bool SendFail = false;
                                if (authResp != null)
                                {
                                    string responseStatus = (authResp.ContainsKey("Status") && !string.IsNullOrEmpty(authResp["Status"])) ? authResp["Status"] : string.Empty;
                                    string reversalSTIN = (authResp.ContainsKey("Stin") && !string.IsNullOrEmpty(authResp["Stin"])) ? authResp["Stin"] : string.Empty;
                                    // Same unsent-file rule as the reversal on the E path.
                                    if (responseStatus != "1" && reversalSTIN != string.Empty)
                                    {
                                        Log.Info("Reversal response is not 1, place reversal data into UnSentFile folder");
                                        UnsentFilesManager.CreateUnsentFile(string.Format("UnSentReversal-{0}", reversalSTIN), reversalRequestJson);
                                    }
                                    if (responseStatus == "1" && reversalSTIN != string.Empty)
                                    {
                                        sbReversEmv.Clear();
                                        sbReversEmv.Append("  ");
                                        sbReversEmv.Append("{");
                                        sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                        sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                        sbReversEmv.Append("\"DataType\":\"").Append("ReversalCompleted").Append('"').Append(',');
                                        sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                        m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                    }
                                    else
                                        SendFail = true;
                                }
                                else
                                    SendFail = true;
                                if (SendFail)
                                {
                                    sbReversEmv.Clear();
                                    sbReversEmv.Append("  ");
                                    sbReversEmv.Append("{");
                                    sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                    sbReversEmv.Append("\"DataType\":\"").Append("ReversalFailed").Append('"').Append(',');
                                    sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                    m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                }
                                // In addition to the E path: when the host answered, every field
                                // of its reversal reply is also sent. The card's code goes along
                                // as CardResponseCode and the original host Status as
                                // AuthStatusCode.
                                if (authResp != null)
                                {
                                    sbReversEmv = new StringBuilder();
                                    sbReversEmv.Append("  ");
                                    sbReversEmv.Append("{");
                                    sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbReversEmv.Append("\"EventSource\":\"").Append("6").Append('"').Append(',');
                                    sbReversEmv.Append("\"CardResponseCode\":\"").Append(cardResponseCode).Append('"').Append(',');
                                    sbReversEmv.Append("\"AuthStatusCode\":\"").Append(prevAuthCode).Append('"').Append(',');
                                    sbReversEmv.Append("\"DataType\":\"").Append("ReversalResponse").Append('"').Append(',').Append('"');
                                    sbReversEmv.Append(String.Join("\",\"", authResp.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                                    sbReversEmv.Append("\"}");

                                    m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                }
                        }
                        else if (e.Data.ContainsKey("confirmationResponseCode") &&
                           !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) && e.Data["confirmationResponseCode"].Equals("D") &&
                           authResponseData == null && emvAuthReqDeviceEvent == null)
                        {
                                // A D result with no saved host reply and no saved EMV_AUTHREQ
                                // event means the card declined before any authorisation request
                                // was made. Only the client is told; the host is not contacted.
                                Log.Info("Transaction Declined");
                                var sbEmvError = new StringBuilder();
                                sbEmvError.Append("  ");
                                sbEmvError.Append("{");
                                sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                sbEmvError.Append("\"Message\":\"").Append("TransactionDeclined").Append('"').Append(',').Append('"');
                                sbEmvError.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                                sbEmvError.Append("\"}");

                                string response = sbEmvError.ToString();

                                int position = response.IndexOf("[");
                                if (position != -1)
                                {
                                    response = response.Remove(position - 1, 1);
                                }

                                position = response.IndexOf("]");
                                if (position != -1)
                                {
                                    response = response.Remove(position + 1, 1);
                                }

                                m_PosSdkWebSocketServer.SendServerResponse(response);


                                Log.Info("SDK RESPONSE>>><< Declined at Pinpad, No Transaction went out>>");
                        }
                        else if (e.Data.ContainsKey("confirmationResponseCode") &&
                            !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) && e.Data["confirmationResponseCode"].Equals("D"))
                        {
                                // Remaining D results: a host Status other than 1 and 3, an
                                // authorisation request whose host reply never came, or an outcome
                                // of APPROVED in any letter case.
                                Log.Info("Transaction Declined");
                                // No host reply, or one without Status. The client gets
                                // TransactionDeclined, and a reversal is still sent to the host
                                // with the fixed reason Void and code 5, built from whatever
                                // authorisation data was saved.
                                if (authResponseData == null || !authResponseData.ContainsKey("Status"))
                                {
                                    var sbEmvError = new StringBuilder();
                                    sbEmvError.Append("  ");
                                    sbEmvError.Append("{");
                                    sbEmvError.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                    sbEmvError.Append("\"Message\":\"").Append("TransactionDeclined").Append('"').Append(',').Append('"');
                                    sbEmvError.Append(String.Join("\",\"", e.Data.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                                    sbEmvError.Append("\"}");

                                    string response = sbEmvError.ToString();
                                    int position = response.IndexOf("[");
                                    if (position != -1)
                                    {
                                        response = response.Remove(position - 1, 1);
                                    }

                                    position = response.IndexOf("]");
                                    if (position != -1)
                                    {
                                        response = response.Remove(position + 1, 1);
                                    }

                                    m_PosSdkWebSocketServer.SendServerResponse(response);

                                    Log.Info("SDK RESPONSE>>><<AuthResponse recieved Null - Declined at Pinpad: CreateEMVReversalRequestJson>>");

                                    var reversalRequestJson = Utils.CreateEMVReversalRequestJson(3, m_dssClonePosClientRequest, emvAuthReqDeviceEvent, authResponseData, "Void", "5");
                                    var sbReversEmv = new StringBuilder();
                                    sbReversEmv.Append("  ");
                                    sbReversEmv.Append("{");
                                    sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                    sbReversEmv.Append("\"DataType\":\"").Append("ReversalRequest").Append('"').Append(',');
                                    sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                    m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());

                                    while (PosSdkWebSocketServer.TFlagActive) { }

                                    PosSdkWebSocketServer.TFlagActive = true;
                                    Log.Info("ReversalRequest: Sent to remote");
                                    Dictionary<string, string> authResp = RemoteClient.SendRequest(reversalRequestJson);
                                    PosSdkWebSocketServer.TFlagActive = false;
                                    Log.Info("ReversalRequest: received response from  remote");
                                    bool SendFail = false;
                                    if (authResp != null)
                                    {
                                        string responseStatus = (authResp.ContainsKey("Status") && !string.IsNullOrEmpty(authResp["Status"])) ? authResp["Status"] : string.Empty;
                                        string reversalSTIN = (authResp.ContainsKey("Stin") && !string.IsNullOrEmpty(authResp["Stin"])) ? authResp["Stin"] : string.Empty;
                                        if (responseStatus != "1" && reversalSTIN != string.Empty)
                                        {
                                            Log.Info("Reversal response is not 1, place reversal data into UnSentFile folder");
                                            UnsentFilesManager.CreateUnsentFile(string.Format("UnSentReversal-{0}", reversalSTIN), reversalRequestJson);
                                        }
                                        if (responseStatus == "1" && reversalSTIN != string.Empty)
                                        {
                                            sbReversEmv.Clear();
                                            sbReversEmv.Append("  ");
                                            sbReversEmv.Append("{");
                                            sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                            sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                            sbReversEmv.Append("\"DataType\":\"").Append("ReversalCompleted").Append('"').Append(',');
                                            sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                            m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                        }
                                        else
                                            SendFail = true;
                                    }
                                    else
                                        SendFail = true;
                                    if (SendFail)
                                    {
                                        sbReversEmv.Clear();
                                        sbReversEmv.Append("  ");
                                        sbReversEmv.Append("{");
                                        sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                        sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                        sbReversEmv.Append("\"DataType\":\"").Append("ReversalFailed").Append('"').Append(',');
                                        sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                        m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                    }

                                }
                                else
                                {

                                    // authResponseData is non-null here and has Status, so its
                                    // fields can be listed safely. The client gets them as
                                    // AuthResponse, together with CardResponseCode and
                                    // AuthStatusCode.
                                    var sbEmvError = new StringBuilder();
                                    sbEmvError.Append("  ");
                                    sbEmvError.Append("{");
                                    sbEmvError.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbEmvError.Append("\"EventSource\":\"").Append("6").Append('"').Append(',');
                                    sbEmvError.Append("\"CardResponseCode\":\"").Append(cardResponseCode).Append('"').Append(',');
                                    sbEmvError.Append("\"AuthStatusCode\":\"").Append(prevAuthCode).Append('"').Append(',');
                                    sbEmvError.Append("\"DataType\":\"").Append("AuthResponse").Append('"').Append(',').Append('"');
                                    // Lists the saved host reply; it is non-null and has a Status
                                    // on this branch, so the Select can run.
                                    sbEmvError.Append(String.Join("\",\"", authResponseData.Select(kv => kv.Key.ToString() + "\":\"" + kv.Value.ToString()).ToArray()));
                                    sbEmvError.Append("\"}");

                                    m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());
                                }

                                // A further reversal for a Declined result after host Status 2 or
                                // 3. Status 3 with a Declined outcome was already taken by the
                                // not-APPROVED branch above, so Status 2 is the value that reaches
                                // this reversal. The reason table gave Void with code 0 for it.
                                if (string.Compare(outcome, "Declined", true) == 0 && e.Data.ContainsKey("confirmationResponseCode") &&
                                    !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) && (e.Data["confirmationResponseCode"].Equals("E") || e.Data["confirmationResponseCode"].Equals("D")) &&
                                    authResponseData != null && authResponseData.ContainsKey("Status") && !string.IsNullOrEmpty(authResponseData["Status"]) &&
                                    (authResponseData["Status"].Equals("2") || authResponseData["Status"].Equals("3")))
                                {

                                    Log.Info("SDK RESPONSE>>><<Declined at Pinpad: CreateEMVReversalRequestJson>>");

                                    var reversalRequestJson = Utils.CreateEMVReversalRequestJson(3, m_dssClonePosClientRequest, emvAuthReqDeviceEvent, authResponseData, reverseReason, nmiCode);
                                    var sbReversEmv = new StringBuilder();
                                    sbReversEmv.Append("  ");
                                    sbReversEmv.Append("{");
                                    sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                    sbReversEmv.Append("\"DataType\":\"").Append("ReversalRequest").Append('"').Append(',');
                                    sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                    m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());

                                    while (PosSdkWebSocketServer.TFlagActive) { }

                                    PosSdkWebSocketServer.TFlagActive = true;
                                    Log.Info("ReversalRequest: Sent to remote");
                                    Dictionary<string, string> authResp = RemoteClient.SendRequest(reversalRequestJson);
                                    PosSdkWebSocketServer.TFlagActive = false;
                                    Log.Info("ReversalRequest: received response from  remote");
                                    bool SendFail = false;
                                    if (authResp != null)
                                    {
                                        string responseStatus = (authResp.ContainsKey("Status") && !string.IsNullOrEmpty(authResp["Status"])) ? authResp["Status"] : string.Empty;
                                        string reversalSTIN = (authResp.ContainsKey("Stin") && !string.IsNullOrEmpty(authResp["Stin"])) ? authResp["Stin"] : string.Empty;
                                        if (responseStatus != "1" && reversalSTIN != string.Empty)
                                        {
                                            Log.Info("Reversal response is not 1, place reversal data into UnSentFile folder");
                                            UnsentFilesManager.CreateUnsentFile(string.Format("UnSentReversal-{0}", reversalSTIN), reversalRequestJson);
                                        }
                                        if (responseStatus == "1" && reversalSTIN != string.Empty)
                                        {
                                            sbReversEmv.Clear();
                                            sbReversEmv.Append("  ");
                                            sbReversEmv.Append("{");
                                            sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                            sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                            sbReversEmv.Append("\"DataType\":\"").Append("ReversalCompleted").Append('"').Append(',');
                                            sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                            m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                        }
                                        else
                                            SendFail = true;
                                    }
                                    else
                                        SendFail = true;
                                    if (SendFail)
                                    {
                                        sbReversEmv.Clear();
                                        sbReversEmv.Append("  ");
                                        sbReversEmv.Append("{");
                                        sbReversEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                        sbReversEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                        sbReversEmv.Append("\"DataType\":\"").Append("ReversalFailed").Append('"').Append(',');
                                        sbReversEmv.Append(reversalRequestJson, 1, reversalRequestJson.Length - 1);

                                        m_PosSdkWebSocketServer.SendServerResponse(sbReversEmv.ToString());
                                    }
                                }
                        }
                        else if (string.Compare(outcome, "APPROVED", true) == 0 || (e.Data.ContainsKey("confirmationResponseCode") && !string.IsNullOrEmpty(e.Data["confirmationResponseCode"]) &&
                         (e.Data["confirmationResponseCode"].Equals("A")) || e.Data["confirmationResponseCode"].Equals("C")))
                        {
                                    // Settlement path: the outcome is APPROVED in any letter case,
                                    // or confirmationResponseCode is A or C.
                                    var sbEmvError = new StringBuilder();
                                    // A card that approves offline asked for no authorisation: there is no host response
                                    // to pass on, and the settlement below is the transaction's first message to the host.
                                    if (authResponseData != null)
                                    {
                                        sbEmvError.Append("  ");
                                        sbEmvError.Append("{");
                                        sbEmvError.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                        sbEmvError.Append("\"EventSource\":\"").Append("6").Append('"').Append(',');
                                        sbEmvError.Append("\"DataType\":\"").Append("AuthResponse").Append('"').Append(',').Append('"');
                                        sbEmvError.Append(String.Join("\",\"", authResponseData.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                                        sbEmvError.Append("\"}");

                                        m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());
                                    }

                                    // DateTime.Now in the log line records when settlement
                                    // started.
                                    Log.Info("SDK RESPONSE>>>" + DateTime.Now + "<<CreateSettlementJson>>");
                                    // Built from the stored client request, the saved host reply
                                    // and EMV_AUTHREQ event, and the confirmation event itself.
                                    // The saved reply and event are null when no authorisation
                                    // request was made.
                                    var settleRequestJson = Utils.CreateSettlementJson(5, m_dssClonePosClientRequest,
                                            authResponseData, emvAuthReqDeviceEvent, e);

                                    var sbSettleEmv = new StringBuilder();
                                    sbSettleEmv.Append("  ");
                                    sbSettleEmv.Append("{");
                                    sbSettleEmv.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbSettleEmv.Append("\"EventSource\":\"").Append("2").Append('"').Append(',');
                                    sbSettleEmv.Append("\"DataType\":\"").Append("SettleTags").Append('"').Append(',');
                                    // Shown to the client as SettleTags before the host call, with
                                    // the settlement JSON's fields merged into the envelope.
                                    sbSettleEmv.Append(settleRequestJson, 1, settleRequestJson.Length - 1);

                                    m_PosSdkWebSocketServer.SendServerResponse(sbSettleEmv.ToString());
                                    // The flag is claimed below and released only after the
                                    // unsent-file check, which is a longer hold than in the other
                                    // host calls.
                                    while (PosSdkWebSocketServer.TFlagActive) { }

                                    PosSdkWebSocketServer.TFlagActive = true;
                                    Log.Info("SettleRequest: Sent to remote");
                                    Dictionary<string, string> authResp = RemoteClient.SendRequest(settleRequestJson);
                                    Log.Info("SettleRequest: received response from  remote");
                                    // A missing host reply becomes an empty dictionary. The Status
                                    // and Stin lookups below then give empty strings, and no
                                    // unsent file is written.
                                    if (authResp == null)
                                    {
                                        authResp = new Dictionary<string, string>();
                                    }

                                    // Unlike the reversal paths, empty Status or Stin values are
                                    // not filtered out. Status 1 is the only success. A non-empty
                                    // Stin with any other Status saves the settlement JSON under
                                    // the same UnSentReversal- prefix used for reversals.
                                    string responseStatus = authResp.ContainsKey("Status") ? authResp["Status"] : string.Empty;
                                    string settlementSTIN = authResp.ContainsKey("Stin") ? authResp["Stin"] : string.Empty;
                                    if (responseStatus != "1" && settlementSTIN != string.Empty)
                                    {
                                        Log.Info("Settle Response>>>Settle response Failed, Place Settle Data in UnSentFiles folder");
                                        UnsentFilesManager.CreateUnsentFile(string.Format("UnSentReversal-{0}", settlementSTIN), settleRequestJson);
                                    }
                                    PosSdkWebSocketServer.TFlagActive = false;
                                    sbEmvError = new StringBuilder();
                                    sbEmvError.Append("  ");
                                    sbEmvError.Append("{");
                                    sbEmvError.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                                    sbEmvError.Append("\"EventSource\":\"").Append("6").Append('"').Append(',');
                                    sbEmvError.Append("\"DataType\":\"").Append("SettleResponse").Append('"').Append(',').Append('"');
                                    // Whatever the host returned, even nothing, is listed for the
                                    // client as SettleResponse.
                                    sbEmvError.Append(String.Join("\",\"", authResp.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                                    sbEmvError.Append("\"}");

                                    m_PosSdkWebSocketServer.SendServerResponse(sbEmvError.ToString());

                        }
                    }
                }
                break;
              // Signature capture: SignatureData is placed raw between the leading "  {" and the
              // closing "\"}". That text must supply its own keys and the opening quote of its
              // last value. Without SignatureData, the client gets   {"}.
              case DeviceConst.DEVICE_SIGCAP:
                Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW> DeviceConst.DEVICE_SIGCAP");
                string sigData = e.Data.ContainsKey("SignatureData") ? e.Data["SignatureData"] : string.Empty;
                var sbSignature = new StringBuilder();
                sbSignature.Append("  ");
                sbSignature.Append("{");
                sbSignature.Append(sigData);
                sbSignature.Append("\"}");

                m_PosSdkWebSocketServer.SendServerResponse(sbSignature.ToString());
                break;
              case DeviceConst.DEVICE_PINPAD:
                Log.Info("Device event from pin pad");
                Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW> DeviceConst.DEVICE_PINPAD");
                // PIN pad reply with fallbacks for missing fields; a Status of -1 marks an event
                // that carried none. SN follows the same eight-character rule as the card data
                // replies.
                var pinparam = new Dictionary<string, string>
                {
                    { "Status", e.Data.ContainsKey("Status") ? e.Data["Status"] : "-1" },
                    { "pinKSN", e.Data.ContainsKey("pinKSN") ? e.Data["pinKSN"] : "" },
                    { "encryptedPIN", e.Data.ContainsKey("encryptedPIN") ? e.Data["encryptedPIN"] : "" },
                    { "posAppName", e.Data.ContainsKey("posAppName") ? e.Data["posAppName"] : "EMV_SDK" },
                    { "posAppVersion", e.Data.ContainsKey("posAppVersion") ? e.Data["posAppVersion"] : "101010" },
                    { "terminalAppName", e.Data.ContainsKey("terminalAppName") ? e.Data["terminalAppName"] : "INGNAR_RBA" },
                    { "terminalAppVersion", e.Data.ContainsKey("APP_VER") ? e.Data["APP_VER"] : "0000" },
                    { "emvReader", e.Data.ContainsKey("TERM") ? e.Data["TERM"] : "UNKNWN" },
                    { "serialNumber", e.Data.ContainsKey("SN") ? e.Data["SN"].Substring(8) : "" },
                };

                var sbemvPinpad = new StringBuilder();
                sbemvPinpad.Append("  ");
                sbemvPinpad.Append("{");
                sbemvPinpad.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                sbemvPinpad.Append("\"EventSource\":\"").Append("3").Append('"').Append(',');
                sbemvPinpad.Append(String.Join("\",\"", pinparam.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
                sbemvPinpad.Append("\"}");

                m_PosSdkWebSocketServer.SendServerResponse(sbemvPinpad.ToString());
                Log.Info("Pin pad data sent to client");
                break;
              // Display key events: only ButtonId 59, 4E and 1B produce a reply. Any other id, or
              // a missing one, is ignored.
              case DeviceConst.DEVICE_DISPLAY:
                Log.Info("Device event from Display");
                Log.Info("DM RESPONSE>>>>>DeviceEvent type: DEVICE_SCRW> DeviceConst.DEVICE_DISPLAY");
                // ButtonId is compared as exact text, so 4E and 1B must arrive in upper case to
                // match.
                string btnId = e.Data.ContainsKey("ButtonId") ? e.Data["ButtonId"] : string.Empty;

                switch (btnId)
                {
                    // Key 59 is forwarded as ButtonId59. It also raises RemoteClient.TCFlag and
                    // ends any cash-back wait.
                    case "59":
                        RemoteClient.TCFlag = true;
                        var okButton = new StringBuilder();
                        okButton.Append("  ");
                        okButton.Append("{");
                        okButton.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                        okButton.Append("\"EventSource\":\"").Append("5").Append('"').Append(',');
                        okButton.Append("\"").Append("ButtonId59").Append("\":\"").Append(btnId)
                              .Append("\"}");

                        m_PosSdkWebSocketServer.SendServerResponse(okButton.ToString());
                        Log.Info(okButton.ToString());
                        cashBack = false;
                        break;
                    case "4E":
                    case "1B":
                    {
                        // Without a pending EmvFlowSuspended, the key is forwarded as ButtonId4E,
                        // whichever of the two cancel keys it was.
                        if (!cashBack)
                        {
                            var cancelButton = new StringBuilder();
                            cancelButton.Append("  ");
                            cancelButton.Append("{");
                            cancelButton.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                            cancelButton.Append("\"EventSource\":\"").Append("5").Append('"').Append(',');
                            cancelButton.Append("\"").Append("ButtonId4E").Append("\":\"").Append(btnId).Append("\"}");

					        m_PosSdkWebSocketServer.SendServerResponse(cancelButton.ToString());
                            Log.Info(cancelButton.ToString());
                        }
                        else
                        {
                            // After EmvFlowSuspended, the cancel key is reported under the
                            // ButtonId59 name while still carrying its own id as the value.
                            // cashBack is cleared, so only the first such key is remapped.
                            var cashBackOkButton = new StringBuilder();
                            cashBackOkButton.Append("  ");
                            cashBackOkButton.Append("{");
                            cashBackOkButton.Append("\"EventType\":\"").Append("1").Append('"').Append(',');
                            cashBackOkButton.Append("\"EventSource\":\"").Append("5").Append('"').Append(',');
                            cashBackOkButton.Append("\"").Append("ButtonId59").Append("\":\"").Append(btnId).Append("\"}");

                            m_PosSdkWebSocketServer.SendServerResponse(cashBackOkButton.ToString());
                            Log.Info(cashBackOkButton.ToString());
                            cashBack = false;  
                        }
                    } break;
                }
                break;
            }
            break;
          default:
            break;
        }

        // Skipped when a brand check returns early.
        Log.Info("Exit");
      }

    }

    /// <summary>
    /// Handle request from web socket cleint
    /// </summary>
    /// <param name="sender">Last Sender</param>
    /// <param name="e">Request</param>
    public void HandleWsEvent(object sender, pos.events.WsEventArgs e)
    {
      // Client messages are routed by content. The exact text TerminalStatus gets a status reply.
      // Text containing both Request and Host is forwarded to the host. Text containing Request
      // alone starts a device transaction. Anything else is only logged. An empty or null message
      // returns at once.
      Log.Info("Enter");

      if (string.IsNullOrEmpty(e.JsonString))
      {
        Log.Info("Exit");
        return;
      }

      string request = e.JsonString;

      //send terminal status to web socket client

      if (request.Equals("TerminalStatus"))
      {
        // Answered from the device manager directly, with no host call and no event subscription.
        var terminalStatus = RENBEREN.DeviceManager.Instance.TerminalStatus();

        StringBuilder sbTerminal = new StringBuilder();
        sbTerminal.Append("  ");
        sbTerminal.Append("{");
        sbTerminal.Append(String.Join("\",\"", terminalStatus.Select(kv => kv.Key + "\":\"" + kv.Value).ToArray()));
        sbTerminal.Append("\"}");

		m_PosSdkWebSocketServer.SendServerResponse(sbTerminal.ToString());
      }
      else if ((request.LastIndexOf("Request") != -1) && !(request.LastIndexOf("Host") == -1))
      {
        // Get host port and send out to remote RENBEREN
        while (PosSdkWebSocketServer.TFlagActive) { }

        // Host-bound text is passed to RemoteClient unchanged. It first waits until no EMV host
        // call holds TFlagActive, then claims the flag, as the EMV steps do.
        PosSdkWebSocketServer.TFlagActive = true;
        Log.Info("HandleWsEvent: Send to remote");
        Dictionary<string, string> results = RemoteClient.SendRequest(request);
        PosSdkWebSocketServer.TFlagActive = false;
        Log.Info("HandleWsEvent: received response from  remote");

        if (results != null)
        {
          Log.Debug(results);
        }
        else
        {
          Log.Warn("Timeout connecting to renberen switch for confirm tags.");
        }

        StringBuilder sbClient = new StringBuilder();
        sbClient.Append("  ");
        // The reply is serialised with Newtonsoft.Json. When the host gave none, appending the
        // null string adds nothing, and the client receives only the two spaces.
        sbClient.Append(results != null ? JsonConvert.SerializeObject(results) : null);

        m_PosSdkWebSocketServer.SendServerResponse(sbClient.ToString());

      }
      else if (!(request.LastIndexOf("Request") == -1))
      {
        // Force subscribe/unsubscribe to prevent multiple-subscribe/unsubscribe
        UnSubscribeFromEvent();
        // Subscription begins here, so device events reach this object only after the first
        // transaction request.
        SubscribeToEvent();
        Log.Debug("Transaction Request from client " + request);
        // The request must be a flat JSON object whose values can be read as strings, because it
        // is read into a Dictionary<string, string>.
        var dssPosClientRequest = JsonConvert.DeserializeObject<Dictionary<string, string>>(request);
        // The copy is taken before DisplayText is added. Later EMV steps therefore see only the
        // client's fields, while the device request below also carries the display text.
        m_dssClonePosClientRequest = new Dictionary<string, string>(dssPosClientRequest);
        string sManualMode = m_PosSdkWebSocketServer.ReturnManualMode();
        // Manual mode 1, with both amount and serviceCharge present and not blank, puts a charge
        // breakdown on the device screen.
        if (sManualMode == "1") 
        {
          string serviceCharge = dssPosClientRequest.ContainsKey("serviceCharge") ? dssPosClientRequest["serviceCharge"] : string.Empty;
          string amount = dssPosClientRequest.ContainsKey("amount") ? dssPosClientRequest["amount"] : string.Empty;

          if (!string.IsNullOrWhiteSpace(serviceCharge) && !string.IsNullOrWhiteSpace(amount))

          {
            // Both values are parsed with Convert.ToDecimal under the current culture. Text that
            // does not parse throws FormatException before any device request is made.
            decimal dTotal = Convert.ToDecimal(amount) + Convert.ToDecimal(serviceCharge);
            decimal dNetPayment = Convert.ToDecimal(amount) - Convert.ToDecimal(serviceCharge);
            string sTotal = string.Format("Total: ${0}", dTotal);
            string sNetPayment = string.Format("{0}", dNetPayment);

            // Payment is amount minus serviceCharge, Fee is serviceCharge as sent, and Total is
            // amount as sent. With amount 10.50 and serviceCharge 0.50, the lines read Payment:
            // $10.00, Fee: $0.50 and Total: $10.50, and line5 is empty.
            string sDisplayTxt = "{\"line1\":\"CHARGES BREAK DOWN\",\"line2\":\"Payment: $" + sNetPayment + "\",\"line3\":\"Fee: $" + serviceCharge + "\",\"line4\":\"Total: $" + amount + "\",\"line5\":\"" + "\"}";

            dssPosClientRequest.Add("DisplayText", sDisplayTxt);
          }
        }
        // The Request value names the device operation, so the JSON must carry a Request key. Text
        // that only contains the word elsewhere throws KeyNotFoundException here.
        RENBEREN.DeviceManager.Instance.Request(dssPosClientRequest["Request"].ToString(), dssPosClientRequest);
      }
      else
      {
        Log.Warn("Request not processed: " + request);
        // The raw message bytes are logged as dash-separated hex pairs, in the format
        // BitConverter.ToString produces.
        Log.Debug(BitConverter.ToString(e.Clone));
      }

      Log.Info("Exit");
      return;

    }

    /// <summary>
    /// Tears down in the reverse order of Start. The server is stopped first, then this object
    /// leaves the device manager's listeners, and the device layer shuts down last.
    /// </summary>
    public void Dispose()
    {
      m_PosSdkWebSocketServer.RequestStop();
      m_PosSdkWebSocketServer = null;
      UnSubscribeFromEvent();
      RENBEREN.DeviceManager.Instance.ShutDown();
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// One logger for the class, named after PosClientProxy. Its output follows the configuration
    /// the constructor loads.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(PosClientProxy));
    #endregion
  }

}
