/*
 * Turns each text message from the card device SDK into replies for the POS and commands for the
 * device. ProcessSDKResponseMessage picks one branch by the first keyword it finds anywhere in the
 * text, builds JSON replies by hand, and sends them with EncodeMessageToSend and sendMessage,
 * while device prompts and idle screens go out through OnWsEvent. Instance fields carry a
 * transaction across messages. Card reads store the raw card in strFallbackMSD, with
 * strPosEntryCode and strFallback, for a later ButtonId59 (OK) press to authorize. Chip flows
 * store jsonAuthRequest before AuthResponse reads it, and settleRspFlag from SettleResponse lets
 * the card-removed code 990 send the receipt. Host calls go through RemoteClient.SendRequest after
 * spinning on TFlagActive, unanswered receipts are saved through UnsentFilesManager, and most
 * ending branches clear both this object's and PosClientProxy's transaction state.
 */
using SdkWsWrapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RENBEREN.Device.Util;
using SdkRemote.remote.rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SdkWsWrapper.pos.util;
using SdkWsWrapper.UnsentFiles;
using System.Text;
using SdkWsWrapper.pos.events;
using System.Threading;
using SdkWsWrapper.pos;

namespace SdkWsWrapper.pos.ws
{
    partial class PosSdkWebSocketServer : IDisposable
    {

        /// <summary>
        /// Process all responses from the SDK received in the form of a string then send respective responses back to POS through the web socket
        /// </summary>
        /// <param name="strMessage"></param>

        public void ProcessSDKResponseMessage(String strMessage)
         {
            // status stays "0" for the whole call. It is only passed through to
            // BuildEMVTransactionJson, BuildEMVFlowSuspendedJson and BuildButtonIdJson, so those
            // builders always receive "0" from this method.
            string status = "0";
            string strData = strMessage;
            // A null or empty message falls through every branch: nothing is sent to the POS or
            // the device, and no field changes.
            if (!String.IsNullOrEmpty(strData))

            {
                // Each branch tests whether its keyword occurs anywhere in the text, and the first
                // test that matches wins. The order of these else-if tests therefore decides which
                // handler runs when a message holds more than one keyword, and a keyword that
                // contains an earlier keyword as a substring is taken by the earlier branch. A
                // message with no known keyword is ignored without any reply.
                if (strData.LastIndexOf("InitialEMVData") != -1)
                {
                    // The raw chip read is stored before the acceptance check, so jsonEMVData
                    // holds it even when the brand is refused and the method returns early.
                    jsonEMVData = strData;

                    // One builder serves both the refusal reply and the card-data reply. Each
                    // refusal case returns right after sending, so the two texts never mix in it.
                    StringBuilder CardData = new StringBuilder();

                    // This branch has no try block. Invalid JSON, or a missing CardType,
                    // CardHolderName or CardPAN key, sends the exception out of this method with
                    // nothing sent to the POS. For a missing key the JObject indexer gives null,
                    // and ToString on it throws.
                    JObject joCardData = JObject.Parse(strData);

                    // strCardBrand and cardHolderName are fields that the later authorization
                    // replies copy into CardBrand and CardHolderName. strCardBrand may still be
                    // replaced by tag 50 from tagsList further down.
                    strCardBrand     = joCardData["CardType"].ToString();
                    cardHolderName   = joCardData["CardHolderName"].ToString();

                    // This is the PAN as the reader sent it, possibly with a trailing F, which is
                    // removed only after the brand check below.
                    string pan = joCardData["CardPAN"].ToString();
                    string cardType = "unknown";

                    // The first PAN digit picks the brand label. Digits 3, 4, 5 or 2, and 6 each
                    // have a case; any other digit keeps "unknown" and is never refused. Each
                    // brand is refused when its flag (strAMEX, strVISA, strMC, strDISC) holds "0";
                    // any other flag value lets the card through. An empty PAN makes Substring
                    // throw.
                    switch (pan.Substring(0, 1))
                    {
                        case "3":
                            cardType = "American Express";
                            // On refusal the device shows a prompt, the POS gets a CardRead reply
                            // with ResponseCode 1003, and the method returns before
                            // strPosEntryCode or RemoteClient.TCFlag are touched. The same code
                            // 1003 is sent by the matching NotAccepted branch near the end of this
                            // method.
                            if (strAMEX == "0")
                            {
                                // The display prompt goes to the device through OnWsEvent, while
                                // the JSON reply below goes to the POS through sendMessage. These
                                // are two separate channels, and both receive something for every
                                // refusal.
                                string prompt = BuildDisplayMessageJson("Amex not Accepted-Remove Card");
                                OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));

                                // Replies are built by hand: two leading spaces, then the object.
                                // The last field leaves its value open, and its closing quote and
                                // the brace are appended together as "\"}", so that final value
                                // must not add its own quote.
                                CardData.Append("  ");
                                CardData.Append("{");
                                CardData.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                CardData.Append("\"ResponseCode\":\"").Append("1003").Append('"').Append(',');
                                CardData.Append("\"Message\":\"").Append("American Express not Accepted - Remove Card.  Please try an accepted card type.");
                                CardData.Append("\"}");
                                // EncodeMessageToSend turns the finished text into the buffer that
                                // sendMessage delivers to the POS. Every reply in this method goes
                                // out this way.
                                var buffer = CardData.ToString().EncodeMessageToSend();
                                sendMessage(buffer);
                                // Returning here also skips the card-data reply, the entry code
                                // and the amount prompt, so for this card the POS sees only the
                                // refusal.
                                return;
                            }
                            break;
                        case "4":
                            cardType = "Visa";
                            // These are the same refusal steps as the first-digit-3 case, with
                            // ResponseCode 1001, the code the matching NotAccepted branch also
                            // sends.
                            if (strVISA == "0")
                            {
                                string prompt = BuildDisplayMessageJson("Visa not Accepted-Remove Card");
                                OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));

                                CardData.Append("  ");
                                CardData.Append("{");
                                CardData.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                CardData.Append("\"ResponseCode\":\"").Append("1001").Append('"').Append(',');
                                CardData.Append("\"Message\":\"").Append("Visa not Accepted - Remove Card. Please try an accepted card type.");
                                CardData.Append("\"}");
                                var buffer = CardData.ToString().EncodeMessageToSend();
                                sendMessage(buffer);
                                return;
                            }
                            break;
                        case "5":
                        case "2":
                            cardType = "Master Card";
                            // First digits 5 and 2 share one case. Refusal uses ResponseCode 1002,
                            // which is shared with the matching NotAccepted branch.
                            if (strMC == "0")
                            {
                                string prompt = BuildDisplayMessageJson("MasterCard not Accepted-Remove Card");
                                OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));

                                CardData.Append("  ");
                                CardData.Append("{");
                                CardData.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                CardData.Append("\"ResponseCode\":\"").Append("1002").Append('"').Append(',');
                                CardData.Append("\"Message\":\"").Append("MasterCard not Accepted - Remove Card. Please try an accepted card type.");
                                CardData.Append("\"}");
                                var buffer = CardData.ToString().EncodeMessageToSend();
                                sendMessage(buffer);
                                return;
                            }
                            break;
                        case "6":
                            cardType = "Discover";
                            // A first digit of 6 is refused with ResponseCode 1004, shared with
                            // the matching NotAccepted branch. After this switch, every accepted
                            // or unlabelled card goes on to the card-data reply.
                            if (strDISC == "0")
                            {
                                string prompt = BuildDisplayMessageJson("Discover not Accepted - Remove Card");
                                OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));

                                CardData.Append("  ");
                                CardData.Append("{");
                                CardData.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                CardData.Append("\"ResponseCode\":\"").Append("1004").Append('"').Append(',');
                                CardData.Append("\"Message\":\"").Append("Discover not Accepted - Remove Card. Please try an accepted card type.");
                                CardData.Append("\"}");
                                var buffer = CardData.ToString().EncodeMessageToSend();
                                sendMessage(buffer);
                                return;
                            }
                            break;
                    }

                    // A trailing F pad is dropped, so First6, Last4 and the mask below work on the
                    // real digits. For example, 16 characters ending in F become a 15-digit PAN.
                    // Only one trailing F is removed.
                    if (pan.Substring(pan.Length - 1) == "F") //strip off the F
                    {
                        pan = pan.Remove(pan.Length - 1);
                    }

                    // This reply reports the card to the POS before any amount is known. For chip
                    // cards the host result arrives later, in the AuthRequest and AuthResponse
                    // messages handled further down.
                    CardData.Append("  ");
                    CardData.Append("{");
                    CardData.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                    // First6 and Last4 need a PAN of at least 6 and 4 characters. A shorter one
                    // makes Substring throw, and with no catch in this branch nothing is sent.
                    CardData.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                    CardData.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                    CardData.Append("\"ExpDate\":\"").Append(joCardData["ExpDate"].ToString()).Append('"').Append(',');
                    // CardHolderName is read from the message again rather than from the field set
                    // above. Both come from the same key, so they match.
                    CardData.Append("\"CardHolderName\":\"").Append(joCardData["CardHolderName"].ToString()).Append('"').Append(',');

                    //Process Masked Pan
                    int stars = pan.Length - 10;
                    string mask = "";
                    // The mask has PAN length minus 10 stars, keeping 6 leading and 4 trailing
                    // digits. A 16-digit PAN gives 6 stars, as in 123456******7890, and a 15-digit
                    // one gives 5. With fewer than 10 digits the loop runs zero times and the two
                    // ends are joined directly.
                    for (int i = 0; i < stars; i++)
                    {
                        mask += "*";
                    }

                    string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                    CardData.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');

                    //Process the ServiceCode
                    string track2 = "";

                    // tagsList holds EMV tag and value pairs. Tag 57 (track 2 equivalent data)
                    // supplies the service code, and tag 50 (application label) replaces
                    // strCardBrand. If a tag repeats the last entry wins, and if tag 57 is absent
                    // track2 stays empty.
                    for (int i = 0; i < joCardData["tagsList"].Count(); i++)
                    {

                        switch (joCardData["tagsList"][i]["tag"].ToString())
                        {
                            case "57":
                                track2 = joCardData["tagsList"][i]["value"].ToString();
                                break;

                            case "50":
                                strCardBrand = joCardData["tagsList"][i]["value"].ToString();
                                break;
                        }
                    }
                    // CardType here is the first-digit label, not the strCardBrand field, so it
                    // can differ from the CardBrand sent later in authorization replies.
                    CardData.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');

                    // In track 2 data a D separates the PAN from the four-digit expiry (YYMM), and
                    // the three-digit service code follows, so reading starts five places after
                    // the D. For 1234567890123456D2512201 the D is at index 16 and Substring(21,
                    // 3) gives 201. With no tag 57 the index is -1, and Substring throws before
                    // the reply is sent.
                    int separatorIndex = track2.IndexOf("D");
                    CardData.Append("\"ServiceCode\":\"").Append(track2.Substring(separatorIndex + 5, 3));
                    CardData.Append("\"}");

                    //Send the response - inserted card data - to POS
                    var dataBuffer = CardData.ToString().EncodeMessageToSend();
                    // The full reply text, including First6, Last4 and the masked PAN, is written
                    // to the debug log after it is sent.
                    sendMessage(dataBuffer);
                    Log.Debug("Inserted cardData:" + CardData.ToString());

                    // Entry code "3" marks a chip read. The AuthResponse, ButtonId59,
                    // ReversalResponse and TransactionDeclined branches turn it into the text
                    // "Chip Read".
                    strPosEntryCode = "3";

                    // With manual mode "0", the device is told to continue the EMV flow through
                    // BuildEMVTransactionJson. In any other mode nothing more is sent here, and
                    // only RemoteClient.TCFlag is lowered.
                    if (strManualMode == "0")
                    {
                        //Prompt to enter amount and display prompt
                        string payloadData = BuildEMVTransactionJson(status);
                        // The payload is passed to the device as built. Its content depends on
                        // BuildEMVTransactionJson and the fixed status "0".
                        OnWsEvent(new WsEventArgs(0, payloadData, payloadData.StringToByteArray()));
                    }

                    //For TxnControl
                    RemoteClient.TCFlag = false;
                }
                else if (strData.LastIndexOf("EmvFlowSuspended") != -1)
                {
                    
                    // The suspension notice is passed to the device as built. A failure is only
                    // logged, and no reply goes to the POS.
                    try
                    {
                        string prompt = BuildEMVFlowSuspendedJson(status);
                        OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception in EmvFlowSuapended: " + err.Message);
                    }

                }
                else if (strData.LastIndexOf("ButtonId4E") != -1)
                {
                    // ButtonId4E always ends the transaction. The POS gets a CardRead "Transaction
                    // Cancelled" reply, the device shows the same text, and after two seconds it
                    // returns to idle.
                    try
                    {
                        StringBuilder TransactionResult = new StringBuilder();

                        TransactionResult.Append("  ");
                        TransactionResult.Append("{");
                        TransactionResult.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        TransactionResult.Append("\"Message\":\"").Append("Transaction Cancelled");
                        TransactionResult.Append("\"}");
                        var buffer = TransactionResult.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        string msg_authorize = BuildDisplayMessageJson("Transaction Cancelled");
                        OnWsEvent(new WsEventArgs(0, msg_authorize, msg_authorize.StringToByteArray()));

                        // Thread.Sleep blocks this handler for two seconds. The cancel text stays
                        // on screen that long before the idle command, and this thread handles no
                        // other message meanwhile.
                        Thread.Sleep(2000);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception in buttonId4E: " + err.Message);
                    }

                    // These resets sit after the try/catch, so they run even when sending failed.
                    // Both this object and PosClientProxy clear their transaction state, TComplete
                    // becomes false and RemoteClient.TCFlag is lowered.
                    TComplete = false;
                    RemoteClient.TCFlag = false;
                    ClearTransaction();
                    PosClientProxy.ClearTransaction();

                }
                else if (strData.LastIndexOf("ButtonId59") != -1)
                {
                    // ButtonId59 is the OK press, with three outcomes. With stored card data it
                    // authorizes with the host. In manual mode "1" without card data it confirms
                    // the amount. Otherwise it forwards a button state to the device. An exception
                    // inside goes to the catch below, which voids by Stin when the stored host
                    // response has one.
                    try
                    {
                        // Only a host response to this press may be voided by the catch below.
                        this.remoteResponse = null;

                        // strFallbackMSD is non-empty only after a swipe, tap, keyed entry or one
                        // of the fallback messages stored it and nothing has cleared it since. The
                        // whole authorization below depends on that stored text.
                        if (strFallbackMSD != "")
                        {
                            // RemoteClient.TCFlag set to true makes a later card-removed message
                            // (code 990) skip its idle screen. The completion steps of this press
                            // do not lower it again.
                            RemoteClient.TCFlag = true;

                            StringBuilder fallbackAuth = new StringBuilder();
                            // Card messages stored in strFallbackMSD use lower-case keys (pan,
                            // expDate, track1data, serviceCode, cardVerification), unlike the
                            // CardPAN and ExpDate keys of InitialEMVData. A message without pan
                            // makes this step throw into the catch.
                            JObject joCardData = JObject.Parse(strFallbackMSD);

                            string pan = joCardData["pan"].ToString();
                            string cardType = "unknown";

                            // Only a label is picked here. Brand refusal was already applied when
                            // the MSD branch stored a swipe, and the tap, keyed and fallback
                            // branches store cards without that check.
                            switch (pan.Substring(0, 1))
                            {
                                case "3":
                                    cardType = "American Express";
                                    break;
                                case "4":
                                    cardType = "Visa";
                                    break;
                                case "5":
                                case "2":
                                    cardType = "Master Card";
                                    break;
                                case "6":
                                    cardType = "Discover";
                                    break;
                            }

                            // In manual mode "0" the card data is reported now, on OK. In mode "1"
                            // the card branches already sent it when the card was read, so it is
                            // not repeated.
                            if (strManualMode == "0")
                            {
                                fallbackAuth.Append("  ");
                                fallbackAuth.Append("{");
                                fallbackAuth.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                                fallbackAuth.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                                fallbackAuth.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                                fallbackAuth.Append("\"ExpDate\":\"").Append(joCardData["expDate"].ToString()).Append('"').Append(',');
                                
                                //Process CardHolder Name
                                string temp_name = "";
                                // The track 1 name sits between the first and second ^ characters.
                                // For B1234567890123456^AB/CD^2512 the loop starts at the first ^,
                                // copies each following character and stops at the next ^, giving
                                // AB/CD. Without track1data the name stays empty.
                                if (joCardData.Property("track1data") != null)
                                {
                                    string tempTrack  = joCardData["track1data"].ToString();

                                    //Split The Track
                                    int count = tempTrack.Length;
                                    int indexHat = tempTrack.IndexOf("^");

                                    for (int i = indexHat; i < count; i++)
                                    {
                                        if (tempTrack.Substring(i + 1, 1) == "^")
                                        { break; }

                                        temp_name += tempTrack.Substring(i + 1, 1);
                                        
                                    }
                                }

                                // for keyed transactions reset CardHolderName to the CardHolderName received after entry
                                if (strPosEntryCode == "9" && cardHolderName != "")
                                {
                                    temp_name = cardHolderName;
                                }

                                fallbackAuth.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                                // The chosen name is saved in cardHolderName, which every later
                                // authorization reply in this handler copies. When cardHolderName
                                // was empty before this point, the track 1 name is what gets
                                // saved.
                                cardHolderName = temp_name;

                                //Process Masked Pan
                                int stars = pan.Length - 10;
                                string mask = "";
                                for (int i = 0; i < stars; i++)
                                {
                                    mask += "*";
                                }

                                string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                                fallbackAuth.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                                fallbackAuth.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                                // The service code comes straight from the stored message's
                                // serviceCode field, while the chip path derives it from tag 57.
                                fallbackAuth.Append("\"ServiceCode\":\"").Append(joCardData["serviceCode"].ToString());
                                fallbackAuth.Append("\"}");

                                var buffer = fallbackAuth.ToString().EncodeMessageToSend();
                                sendMessage(buffer);
                            }

                        }

                        // Manual mode "1" with no stored card means OK only confirms an amount.
                        // The POS gets AmountAgreed, the device gets the button state, and the
                        // early return skips authorization and every clear step below.
                        if (strManualMode == "1" && strFallbackMSD == "")
                        {
                            StringBuilder ButtonOK = new StringBuilder();

                            ButtonOK.Append("  ");
                            ButtonOK.Append("{");
                            ButtonOK.Append("\"Response\":\"").Append("AmountAgreed").Append('"').Append(',');
                            ButtonOK.Append("\"Message\":\"").Append("Amount Agreed");
                            ButtonOK.Append("\"}");
                            String response = ButtonOK.ToString();
                            var buffer = response.EncodeMessageToSend();
                            sendMessage(buffer);

                            String state = BuildButtonIdJson(status);
                            OnWsEvent(new WsEventArgs(0, state, state.StringToByteArray()));

                            return;
                        }

                        // Card data that is still stored means OK authorizes now. In manual mode
                        // "1" a stored card skips the block above and arrives here directly.
                        if (strFallbackMSD != "")
                        {

                            string MSDData = strFallbackMSD;
                            JObject joCardData = JObject.Parse(strFallbackMSD);

                            //set EntryMethod
                            string strEntryMethod = "";

                            // Entry codes map to entry-method text: "3" is a chip read, "1" a
                            // swipe (or MSR fallback when strFallback is not "0"), "6" a tap and
                            // "9" keyed. Any other code leaves strEntryMethod empty and sets
                            // strPosEntryCode to "Unknown".
                            switch (strPosEntryCode)
                            {
                                case "3":
                                    strEntryMethod = "Chip Read";
                                    break;
                                case "1":
                                    // strFallback is "0" after MSD, TAP and KEYEDIN, and "1" after
                                    // the fallback branches or repeated read errors. A code-"1"
                                    // card read through a fallback path therefore reports "MSR
                                    // Fallback".
                                    strEntryMethod = strFallback == "0" ? "Swiped" : "MSR Fallback";
                                    break;
                                case "6":
                                    strEntryMethod = "Tap";
                                    break;
                                case "9":
                                    strEntryMethod = "Card Entered"; //keyed in
                                    break;
                                default:
                                    strPosEntryCode = "Unknown";
                                    break;
                            }

                            String pinVerified = "";
                            String signature = "";

                            //Process PIN and SIGNATURE
                            string cardVerification = joCardData["cardVerification"].ToString();
                            Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                            // cardVerification values are compared as strings. "1" or "3" mean PIN
                            // verified, "2" or "4" mean signature, and any other value yields
                            // neither. BlockedCardFallback, TransactionDeclined and the
                            // AuthResponse decline path use the same mapping.
                            if (cardVerification == "1" || cardVerification == "3")
                            {
                                pinVerified = "Pin Verified";
                            }

                            if (cardVerification == "2" || cardVerification == "4")
                            {
                                signature = "Signature";
                            }

                            // strSigLine is read after approval and on card removal. Only the
                            // value "Signature", together with strSigFlag "1", leads to a
                            // signature request or a signature-not-supported notice.
                            strSigLine = signature;

                            var AuthRequest = "";
                            //Process FallbackAuthRequest to Remote
                            if (strFallback == "0")
                                AuthRequest = BuildFallbackTransactionJson(MSDData, "0");
                            else
                                AuthRequest = BuildFallbackTransactionJson(MSDData, "1");


                            //Convert the JSON string to a Dictionary object  
                            Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);
                            //Instantiate dictionary  
                            Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                            // The fallback request JSON is turned into a flat string dictionary,
                            // copied, and passed to CreateFallbackAuthReqJson. DeserializeObject
                            // into Dictionary<string,string> fails on nested objects or arrays, so
                            // BuildFallbackTransactionJson must emit only simple values. Its
                            // second argument follows strFallback: "0" for a plain read and "1"
                            // otherwise.
                            String jsonReqRemote = Utils.CreateFallbackAuthReqJson(3, remoteRQ);
                            
                            //For TxnControl
                            while (TFlagActive) { };
                            // The empty loop above spins until TFlagActive is false, and this line
                            // claims it. It is released right after SendRequest returns. The host
                            // calls in this method mostly follow this spin, set and release
                            // pattern around each blocking request.
                            TFlagActive = true;

                            // The device shows the waiting text before the blocking host call, and
                            // the POS gets TransactionSent right after it.
                            string msg_authorize = BuildDisplayMessageJson("Authorizing - Please Wait...");
                            OnWsEvent(new WsEventArgs(0, msg_authorize, msg_authorize.StringToByteArray()));
                            //Send to POS a "send auth request message"
                            Log.Info("ButtonOK: Sending ButtonOK Request to remote");

                            StringBuilder TransactionSent = new StringBuilder();
                            TransactionSent.Append("  ");
                            TransactionSent.Append("{");
                            TransactionSent.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                            TransactionSent.Append("\"Message\":\"").Append("Transaction Processing");
                            TransactionSent.Append("\"}");
                            var buffer = TransactionSent.ToString().EncodeMessageToSend();
                            // The POS is told the transaction is processing before the call that
                            // may block for the host's full timeout.
                            sendMessage(buffer);

                            // SendRequest blocks until the host answers, and a null result is
                            // treated as no answer. This local shadows the remoteResponse field
                            // until it is copied into it below.
                            Dictionary<string, string> remoteResponse = RemoteClient.SendRequest(jsonReqRemote);
                            //For TxnControl
                            TFlagActive = false;

                            Log.Info("ButtonOK: Received response from remote");

                            // A CardType from the host replaces the brand taken from the card
                            // message. Every reply below reports strCardBrand.
                            if (remoteResponse != null && remoteResponse.ContainsKey("CardType"))
                            {
                                strCardBrand = remoteResponse["CardType"].ToString();
                            }

                            // This builder holds the authorization reply and is later cleared and
                            // reused for the receipt outcome.
                            StringBuilder AuthResponse_0_1 = new StringBuilder();

                            //Keep remote response to use in final receipt
                            this.remoteResponse = remoteResponse;

                            // The field was assigned just above, before any key of the response is
                            // read. If a required key such as Status or ApprovalCode is missing
                            // and the dictionary indexer throws, the catch below sees this
                            // response and can void it by its Stin.
                            if (remoteResponse == null)
                            {
                                // With no answer the POS gets only a CardRead notice. No display
                                // message, void or receipt follows, and the method goes on to the
                                // completion steps below.
                                AuthResponse_0_1.Append("  ");
                                AuthResponse_0_1.Append("{");
                                AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                AuthResponse_0_1.Append("\"Message\":\"").Append("No Auth Response Received");
                                AuthResponse_0_1.Append("\"}");
                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                sendMessage(buffer);

                            }
                            else
                            {
                                // Status "0" and "2" are both declines. "0" also puts "Declined"
                                // on the device at once and builds AuthResponseText from
                                // Auth_Response, while "2" uses fixed text. For every non-approved
                                // status the device shows "Declined" and then idle after the reply
                                // is sent.
                                if (remoteResponse["Status"].ToString() == "0")
                                {
                                    String msg_declined = BuildDisplayMessageJson("Declined");
                                    OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                    AuthResponse_0_1.Append("  ");
                                    AuthResponse_0_1.Append("{");
                                    AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"Status\":\"").Append("0").Append('"').Append(',');
                                    if (remoteResponse.ContainsKey("Auth_Response"))
                                    {
                                        // The first three characters of Auth_Response are dropped,
                                        // so "ABCtext" becomes "Declined:text". A value shorter
                                        // than three characters makes Substring throw into the
                                        // catch.
                                        AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Declined:" + remoteResponse["Auth_Response"].ToString().Substring(3)).Append('"').Append(',');
                                    }
                                    AuthResponse_0_1.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                                    if (remoteResponse.ContainsKey("MaskedPan"))
                                    {
                                        // Whatever length the host's MaskedPan has, the POS gets
                                        // twelve stars plus its last four characters, so
                                        // "123456XXXXXX7890" becomes "************7890". A value
                                        // shorter than four characters throws.
                                        string MaskedPan = "************" + remoteResponse["MaskedPan"].ToString().Substring(remoteResponse["MaskedPan"].ToString().Length - 4);
                                        AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("OriginalAuthAmount"))
                                    {
                                        AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("TransId"))
                                    {
                                        AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString()).Append('"').Append(',');
                                        // The TransId is kept in transIdFromAuthResponse as well
                                        // as being sent to the POS.
                                        transIdFromAuthResponse = remoteResponse["TransId"].ToString();
                                    }

                                    if (remoteResponse.ContainsKey("Stin"))
                                    {
                                        // strStin keeps the host's Stin. Receipt requests and
                                        // UnSentReceipt file names use it.
                                        strStin = remoteResponse["Stin"].ToString();
                                        AuthResponse_0_1.Append("\"STIN\":\"").Append(strStin).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("Token"))
                                    {
                                        AuthResponse_0_1.Append("\"Token\":\"").Append(remoteResponse["Token"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("ErrorText"))
                                    {
                                        AuthResponse_0_1.Append("\"ErrorText\":\"").Append(remoteResponse["ErrorText"].ToString()).Append('"').Append(',');
                                    }

                                    // AdditionalData is appended without quotes, so the host value
                                    // must already be JSON text, and a single } then closes the
                                    // object. When the key is missing, an empty string value is
                                    // written and "\"}" closes it. Every earlier optional field
                                    // ends in a comma, so AdditionalData must stay the last field.
                                    if (remoteResponse.ContainsKey("AdditionalData"))
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":").Append(remoteResponse["AdditionalData"].ToString());
                                        AuthResponse_0_1.Append("}");
                                    }
                                    else
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":\"").Append("");
                                        AuthResponse_0_1.Append("\"}");
                                    }

                                }

                                else if (remoteResponse["Status"].ToString() == "1")
                                {
                                    String msg_approved = BuildDisplayMessageJson("Approved");
                                    OnWsEvent(new WsEventArgs(0, msg_approved, msg_approved.StringToByteArray()));

                                    AuthResponse_0_1.Append("  ");
                                    AuthResponse_0_1.Append("{");
                                    AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"Status\":\"").Append("1").Append('"').Append(',');
                                    // ApprovalCode and OriginalAuthAmount are read without
                                    // ContainsKey. If either is missing the indexer throws, the
                                    // approval reply is not sent, and the catch voids the approval
                                    // when the response has a Stin.
                                    AuthResponse_0_1.Append("\"ApprovalCode\":\"").Append(remoteResponse["ApprovalCode"].ToString()).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Approved").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                                    // PinVerified and Signature come from the cardVerification of
                                    // the stored card message, not from the host.
                                    AuthResponse_0_1.Append("\"PinVerified\":\"").Append(pinVerified).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"Signature\":\"").Append(signature).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                                    if (remoteResponse.ContainsKey("MaskedPan"))
                                    {
                                        string MaskedPan = "************" + remoteResponse["MaskedPan"].ToString().Substring(remoteResponse["MaskedPan"].ToString().Length - 4);
                                        AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                                    }

                                    AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');

                                    // PartialAuth, AuthAmount, RemainingAmount and
                                    // AmountOutstanding are passed on only when the host sent
                                    // them, each with its trailing comma.
                                    if (remoteResponse.ContainsKey("PartialAuth"))
                                    {
                                        AuthResponse_0_1.Append("\"PartialAuth\":\"").Append(remoteResponse["PartialAuth"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("AuthAmount"))
                                    {
                                        AuthResponse_0_1.Append("\"AuthAmount\":\"").Append(remoteResponse["AuthAmount"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("RemainingAmount"))
                                    {
                                        AuthResponse_0_1.Append("\"RemainingAmount\":\"").Append(remoteResponse["RemainingAmount"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("AmountOutstanding"))
                                    {
                                        AuthResponse_0_1.Append("\"AmountOutstanding\":\"").Append(remoteResponse["AmountOutstanding"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("TransId"))
                                    {
                                        AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString()).Append('"').Append(',');
                                        transIdFromAuthResponse = remoteResponse["TransId"].ToString();
                                    }

                                    if (remoteResponse.ContainsKey("Stin"))
                                    {
                                        strStin = remoteResponse["Stin"].ToString();
                                        AuthResponse_0_1.Append("\"STIN\":\"").Append(strStin).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("Token"))
                                    {
                                        AuthResponse_0_1.Append("\"Token\":\"").Append(remoteResponse["Token"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("ErrorText"))
                                    {
                                        AuthResponse_0_1.Append("\"ErrorText\":\"").Append(remoteResponse["ErrorText"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("AdditionalData"))
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":").Append(remoteResponse["AdditionalData"].ToString());
                                        AuthResponse_0_1.Append("}");
                                    }
                                    else
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":\"").Append("");
                                        AuthResponse_0_1.Append("\"}");
                                    }


                                }
                                else if (remoteResponse["Status"].ToString() == "2")
                                {

                                    // Status "2" sends a fixed "Declined" text and shows nothing
                                    // on the device at this point. The later decline step shows
                                    // "Declined" and then idle.
                                    AuthResponse_0_1.Append("  ");
                                    AuthResponse_0_1.Append("{");
                                    AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                                    if (remoteResponse.ContainsKey("MaskedPan"))
                                    {
                                        string MaskedPan = "************" + remoteResponse["MaskedPan"].ToString().Substring(remoteResponse["MaskedPan"].ToString().Length - 4);
                                        AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("OriginalAuthAmount"))
                                    {
                                        AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("TransId"))
                                    {
                                        AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString()).Append('"').Append(',');
                                        transIdFromAuthResponse = remoteResponse["TransId"].ToString();
                                    }

                                    if (remoteResponse.ContainsKey("Stin"))
                                    {
                                        strStin = remoteResponse["Stin"].ToString();
                                        AuthResponse_0_1.Append("\"STIN\":\"").Append(strStin).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("Token"))
                                    {
                                        AuthResponse_0_1.Append("\"Token\":\"").Append(remoteResponse["Token"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("ErrorText"))
                                    {
                                        AuthResponse_0_1.Append("\"ErrorText\":\"").Append(remoteResponse["ErrorText"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("AdditionalData"))
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":").Append(remoteResponse["AdditionalData"].ToString());
                                        AuthResponse_0_1.Append("}");
                                    }
                                    else
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":\"").Append("");
                                        AuthResponse_0_1.Append("\"}");
                                    }
                                }
                                else if (remoteResponse["Status"].ToString() == "3" || String.IsNullOrEmpty(remoteResponse["Status"].ToString()))
                                {

                                    // An empty Status is treated like "3": the reply says timed
                                    // out or bad response, and a void is sent below if the
                                    // response carries a Stin.
                                    AuthResponse_0_1.Append("  ");
                                    AuthResponse_0_1.Append("{");
                                    AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"Status\":\"").Append("3").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Declined - Timed out or bad response").Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                                    AuthResponse_0_1.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                                    if (remoteResponse.ContainsKey("MaskedPan"))
                                    {
                                        string MaskedPan = "************" + remoteResponse["MaskedPan"].ToString().Substring(remoteResponse["MaskedPan"].ToString().Length - 4);
                                        AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("OriginalAuthAmount"))
                                    {
                                        AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("TransId"))
                                    {
                                        AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString()).Append('"').Append(',');
                                        transIdFromAuthResponse = remoteResponse["TransId"].ToString();
                                    }

                                    if (remoteResponse.ContainsKey("Stin"))
                                    {
                                        strStin = remoteResponse["Stin"].ToString();
                                        AuthResponse_0_1.Append("\"STIN\":\"").Append(strStin).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("Token"))
                                    {
                                        AuthResponse_0_1.Append("\"Token\":\"").Append(remoteResponse["Token"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("ErrorText"))
                                    {
                                        AuthResponse_0_1.Append("\"ErrorText\":\"").Append(remoteResponse["ErrorText"].ToString()).Append('"').Append(',');
                                    }

                                    if (remoteResponse.ContainsKey("AdditionalData"))
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":").Append(remoteResponse["AdditionalData"].ToString());
                                        AuthResponse_0_1.Append("}");
                                    }
                                    else
                                    {
                                        AuthResponse_0_1.Append("\"AdditionalData\":\"").Append("");
                                        AuthResponse_0_1.Append("\"}");
                                    }

                                    // The error log marks the timeout before any void attempt. The
                                    // reply built above is held back until the void is settled.
                                    Log.Error(" Timed out in ButtonId59 or Null or Empty Status: ");

                                    if (remoteResponse.ContainsKey("Stin"))
                                    {
                                        //Sending Void
                                        Log.Error("ButtonId59: Sending Void...");
                                        // BuildJsonFromAuthRequest supplies the void request. When
                                        // it returns null or empty, BuildVoidTransactionJson
                                        // builds one from OriginalAuthAmount, which must then be
                                        // present or the indexer throws into the catch.
                                        string voidRequest = BuildJsonFromAuthRequest();

                                        if (String.IsNullOrEmpty(voidRequest))
                                        {
                                            voidRequest = BuildVoidTransactionJson(remoteResponse["OriginalAuthAmount"].ToString(), "Void", "Credit");
                                        }

                                        //Convert the JSON string to a Dictionary object  
                                        Dictionary<string, string> voidDevWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(voidRequest);
                                        //Instantiate dictionary  
                                        Dictionary<String, String> voidRemoteRQ = new Dictionary<string, string>(voidDevWSRQ);

                                        // The void request carries the Stin and OriginalAuthAmount
                                        // from the timed-out response, plus the literal "Void".
                                        String jsonVoidReqRemote = Utils.CreateVoidAuthReqJson(3, voidRemoteRQ,
                                            remoteResponse["Stin"].ToString(), "Void", remoteResponse["OriginalAuthAmount"].ToString());

                                        //Send to POS a "send auth request message"
                                        StringBuilder VoidSent = new StringBuilder();
                                        VoidSent.Append("  ");
                                        VoidSent.Append("{");
                                        VoidSent.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                        VoidSent.Append("\"Message\":\"").Append("Timed out in ButtonId59>>Processing Void Transaction");
                                        VoidSent.Append("\"}");
                                        var voidBuffer = VoidSent.ToString().EncodeMessageToSend();
                                        // The POS hears that a void is in progress before the
                                        // blocking host call.
                                        sendMessage(voidBuffer);

                                        //For TxnControl
                                        while (TFlagActive) { };
                                        // The void uses the same TFlagActive spin, set and release
                                        // as the authorization above.
                                        TFlagActive = true;
                                       
                                        Log.Info("ButtonId59>>Void: Send to remote");
                                        Dictionary<string, string> voidResponse = RemoteClient.SendRequest(jsonVoidReqRemote);
                                        //For TxnControl
                                        TFlagActive = false;

                                        Log.Info("ButtonId59>>Void: received response from  remote");
                                        // Only a Status of "1" is reported as a successful void. A
                                        // Status of any other value sends nothing, and a missing
                                        // Status or no answer at all reports "Void Failed".
                                        if (voidResponse != null && voidResponse.ContainsKey("Status"))
                                        {
                                            if (voidResponse["Status"].ToString() == "1")
                                            {

                                                StringBuilder TransactionResult = new StringBuilder();

                                                TransactionResult.Append("  ");
                                                TransactionResult.Append("{");
                                                TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                                TransactionResult.Append("\"Message\":\"").Append("Void Successful");
                                                TransactionResult.Append("\"}");
                                                var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                                sendMessage(buffer_1);
                                                Log.Info("ButtonId59>>>Transaction Cancelled and Voided");

                                                string msg_void = BuildDisplayMessageJson("Void Successful");
                                                OnWsEvent(new WsEventArgs(0, msg_void, msg_void.StringToByteArray()));

                                            }
                                        }
                                        else
                                        {
                                            StringBuilder TransactionResult = new StringBuilder();
                                            TransactionResult.Append("  ");
                                            TransactionResult.Append("{");
                                            TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                            TransactionResult.Append("\"Message\":\"").Append("Void Failed");
                                            TransactionResult.Append("\"}");
                                            var buffer_2 = TransactionResult.ToString().EncodeMessageToSend();
                                            sendMessage(buffer_2);
                                            Log.Info("ButtonId59>>>Void Failed");

                                            string msg_void = BuildDisplayMessageJson("Void Failed");
                                            OnWsEvent(new WsEventArgs(0, msg_void, msg_void.StringToByteArray()));

                                        }
                                    }
                                    else //void cannot be done, send idle
                                    {
                                        // Without a Stin nothing identifies the transaction to
                                        // void. The POS is told the Stin is missing, and the
                                        // device shows "Null Response" for two seconds and then
                                        // goes idle.
                                        StringBuilder TransactionResult = new StringBuilder();
                                        TransactionResult.Append("  ");
                                        TransactionResult.Append("{");
                                        TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                        TransactionResult.Append("\"Message\":\"").Append("Missing Stin in AuthResponse");
                                        TransactionResult.Append("\"}");
                                        var buffer_3 = TransactionResult.ToString().EncodeMessageToSend();
                                        sendMessage(buffer_3);
                                        Log.Info("ButtonId59>>>Could not Void - Missing Stin in AuthResponse");

                                        string msg_void = BuildDisplayMessageJson("Null Response");
                                        OnWsEvent(new WsEventArgs(0, msg_void, msg_void.StringToByteArray()));

                                        Thread.Sleep(2000);

                                        String idleCommandResult = BuildDisplayIdleJson();
                                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));
                                    }

                                    // The stored card and the fallback flag are cleared here and
                                    // again in the completion steps. A second OK then finds no
                                    // card and cannot resend this one.
                                    strFallbackMSD = "";
                                    strFallback = "";
                                }
                                //Send auth response to POS
                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                sendMessage(buffer);

                                // receiptData keeps the exact reply sent to the POS. The receipt
                                // requests below and the sigpoints branch send it to the host.
                                receiptData = AuthResponse_0_1.ToString();

                                // authResponseTC is the host dictionary written out as JSON by
                                // StringsDictionaryToJson, then adjusted by the steps below.
                                authResponseTC = Conversion.StringsDictionaryToJson(remoteResponse);

                                //Modify the buffer to remove Additional Data's first brackets
                                String tempBuff = authResponseTC;
                                // These steps remove the character before the first [ and the
                                // character after the first ]. In "AdditionalData":"[1]" they
                                // remove the two quotes around [1]. Only the first pair is
                                // touched, and a missing bracket skips its step.
                                int index = tempBuff.IndexOf("[");
                                if (index != -1) tempBuff = tempBuff.Remove(index - 1, 1);
                                index = tempBuff.IndexOf("]");
                                if (index != -1) tempBuff = tempBuff.Remove(index + 1, 1);
                                
                                authResponseTC = tempBuff;

                                Log.Info("ButtonOK: Receipt Data:");
                                Log.Debug("ButtonOK: Receipt Data:" + receiptData);
                                
                                // Receipt data goes to the host only for an approval. Every other
                                // status shows "Declined" and then returns the device to idle.
                                if (remoteResponse["Status"].ToString() == "1") //If Approved then Send receipt Data to remote
                                {
                                    #region Send Receipt Data

                                    try
                                    {
                                        // strDeviceInfo is the device status saved by the Online
                                        // branch. If none was saved, parsing fails and the catch
                                        // below only logs, so no receipt is sent.
                                        JObject posData = JObject.Parse(strDeviceInfo);

                                        // A signature is sought only when strSigFlag is "1" and
                                        // this card's verification asked for a signature.
                                        // Everything else sends the receipt at once.
                                        if (strSigFlag == "1" && strSigLine == "Signature")
                                        {
                                            // Only the one TERM value checked here gets a
                                            // signature request, and its receipt is sent later by
                                            // the sigpoints branch together with the signature
                                            // points. Other terminals get a not-supported notice
                                            // and an immediate receipt.
                                            if (posData["TERM"].ToString() == "iSC250")
                                            {
                                                //Request Signature from Device
                                                AuthRequest = BuildPosSigRequest();
                                                OnWsEvent(new WsEventArgs(0, AuthRequest, AuthRequest.StringToByteArray()));

                                            }
                                            else
                                            {

                                                //send not terminal supported message to pos
                                                StringBuilder TransactionResult = new StringBuilder();
                                                // The POS is told the terminal cannot take a
                                                // signature before the receipt goes out without one.
                                                TransactionResult.Append("  ");
                                                TransactionResult.Append("{");
                                                TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                                TransactionResult.Append("\"Message\":\"").Append("Terminal not supported for signature");
                                                TransactionResult.Append("\"}");
                                                buffer = TransactionResult.ToString().EncodeMessageToSend();
                                                sendMessage(buffer);

                                                //Send the Receipt without cardHolder Name since it is not captured
                                                AuthRequest = BuildReceiptTransactionJson();
                                                Dictionary<string, string> devWSRQ_3 = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);

                                                //Instantiate dictionary  
                                                Dictionary<String, String> remoteRQ_3 = new Dictionary<string, string>(devWSRQ_3);

                                                // The receipt request combines
                                                // BuildReceiptTransactionJson, the Stin from the
                                                // authorization, and receiptData, which is the reply
                                                // text the POS received.
                                                String jsonReqRemote_3 = Utils.CreateReceiptReqJson(3, remoteRQ_3, strStin, receiptData);

                                                //For TxnControl
                                                while (TFlagActive) { };
                                                TFlagActive = true;

                                                Log.Info("Receipt Fallback: Send to remote");
                                                Dictionary<string, string> ReceiptRspFB = RemoteClient.SendRequest(jsonReqRemote_3);
                                                //For TxnControl
                                                TFlagActive = false;

                                                Log.Info("Receipt Fallback: received response from  remote");

                                                // The builder that held the approval reply is
                                                // cleared and reused for the receipt outcome.
                                                // receiptData already holds the approval text.
                                                AuthResponse_0_1.Clear();

                                                // With no host answer the POS is told, and the full
                                                // receipt request is written through
                                                // UnsentFilesManager under the name UnSentReceipt-
                                                // followed by strStin.
                                                if (ReceiptRspFB == null)
                                                {
                                                    AuthResponse_0_1.Append("  ");
                                                    AuthResponse_0_1.Append("{");
                                                    AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                    AuthResponse_0_1.Append("\"Message\":\"").Append("No Receipt Response Received");
                                                    AuthResponse_0_1.Append("\"}");
                                                    buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                    sendMessage(buffer);

                                                    Log.Info("Receipt response in fallback case not Received, place receipt data into UnSentFolder");
                                                    UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{strStin}", jsonReqRemote_3);

                                                }
                                                else
                                                {
                                                    // Status "1" means the receipt was accepted. Any
                                                    // other status with a non-empty Stin is reported as
                                                    // unsent and saved under the Stin from the receipt
                                                    // response. A missing Status or Stin key throws into
                                                    // the catch below, which only logs.
                                                    if (ReceiptRspFB["Status"].ToString() == "1")
                                                    {
                                                        AuthResponse_0_1.Append("  ");
                                                        AuthResponse_0_1.Append("{");
                                                        AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                        AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt DataSent Successfully");
                                                        AuthResponse_0_1.Append("\"}");
                                                    }
                                                    else if (ReceiptRspFB["Status"].ToString() != "1" && ReceiptRspFB["Stin"].ToString() != "")
                                                    {
                                                        AuthResponse_0_1.Append("  ");
                                                        AuthResponse_0_1.Append("{");
                                                        AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                        AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt Data could not be sent");
                                                        AuthResponse_0_1.Append("\"}");

                                                        Log.Info("Receipt response in fallback case Status is not 1, place receipt data into UnSentFolder");

                                                        UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{ReceiptRspFB["Stin"]}", jsonReqRemote_3);
                                                    }
                                                    //Response to POS for APPROVED
                                                    buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                    sendMessage(buffer);

                                                    // insertCount is reset only when the host answered
                                                    // the receipt request.
                                                    insertCount = 0; //reset chip insert count
                                                }

                                                // Two seconds pass before the idle screen. Then both
                                                // transaction stores are cleared, receiptData is
                                                // emptied, and RemoteClient.TCFlag is lowered,
                                                // ending the transaction.
                                                Thread.Sleep(2000);

                                                String idleCommandResult_3 = BuildDisplayIdleJson();
                                                OnWsEvent(new WsEventArgs(0, idleCommandResult_3, idleCommandResult_3.StringToByteArray()));

                                                Log.Info(" =========Transaction Completed============");
                                                //For TxnControl
                                                TComplete = false;
                                                RemoteClient.TCFlag = false;
                                                receiptData = "";

                                                ClearTransaction();
                                                PosClientProxy.ClearTransaction();
                                            }
                                        }
                                        else //Transaction is PIN entered or SigFlag is Off so just only send Receipt data
                                        {
                                            // PIN-verified cards, or any card when strSigFlag is
                                            // not "1", take this path. The receipt goes to the
                                            // host at once, with the same request shape and
                                            // unsent-file handling as the branch above.
                                            AuthRequest = BuildReceiptTransactionJson();
                                            Dictionary<string, string> devWSRQ_2 = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);

                                            //Instantiate dictionary  
                                            Dictionary<String, String> remoteRQ_2 = new Dictionary<string, string>(devWSRQ_2);

                                            String jsonReqRemote_2 = Utils.CreateReceiptReqJson(3, remoteRQ_2, strStin, receiptData);

                                            //For TxnControl
                                            while (TFlagActive) { };
                                            TFlagActive = true;
                                            
                                            Log.Info("Receipt Fallback: Send to remote");
                                            Dictionary<string, string> ReceiptRsp = RemoteClient.SendRequest(jsonReqRemote_2);
                                            //For TxnControl
                                            TFlagActive = false;

                                            Log.Info("Receipt Fallback: received response from  remote");

                                            AuthResponse_0_1.Clear();

                                            // No answer saves the request under UnSentReceipt-
                                            // plus strStin, the Stin from the approval.
                                            if (ReceiptRsp == null)
                                            {
                                                AuthResponse_0_1.Append("  ");
                                                AuthResponse_0_1.Append("{");
                                                AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                AuthResponse_0_1.Append("\"Message\":\"").Append("No Receipt Response Received");
                                                AuthResponse_0_1.Append("\"}");
                                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                sendMessage(buffer);

                                                Log.Info("Receipt response in fallback case not Received, place receipt data into UnSentFolder");

                                                UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{strStin}", jsonReqRemote_2);
                                            }
                                            else
                                            {
                                                if (ReceiptRsp["Status"].ToString() == "1")
                                                {
                                                    AuthResponse_0_1.Append("  ");
                                                    AuthResponse_0_1.Append("{");
                                                    AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                    AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt DataSent Successfully");
                                                    AuthResponse_0_1.Append("\"}");
                                                }
                                                else if (ReceiptRsp["Status"].ToString() != "1" && ReceiptRsp["Stin"].ToString() != "")
                                                {
                                                    AuthResponse_0_1.Append("  ");
                                                    AuthResponse_0_1.Append("{");
                                                    AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                    AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt Data could not be sent");
                                                    AuthResponse_0_1.Append("\"}");

                                                    Log.Info("Receipt response in fallback case Status is not 1, place receipt data into UnSentFolder");
                                                    
                                                    UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{ReceiptRsp["Stin"]}", jsonReqRemote_2);
                                                }
                                                //Response to POS for APPROVED
                                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                sendMessage(buffer);

                                                insertCount = 0; //reset chip insert count
                                            }

                                            Thread.Sleep(2000);

                                            String idleCommandResult_2 = BuildDisplayIdleJson();
                                            OnWsEvent(new WsEventArgs(0, idleCommandResult_2, idleCommandResult_2.StringToByteArray()));

                                            Log.Info(" =========Transaction Completed============");
                                            //For TxnControl
                                            TComplete = false;
                                            RemoteClient.TCFlag = false;
                                            receiptData = "";

                                            ClearTransaction();
                                            PosClientProxy.ClearTransaction();
                                        }
                                    }
                                    catch (Exception err)
                                    {
                                        // An error here is only logged. The approval reply has
                                        // already gone to the POS, and the completion steps after
                                        // this block still run.
                                        Log.Error(" Exception Send Receipt data to Emv Switch: " + err.Message);
                                    }
                                    #endregion
                                }
                                else //Declined
                                {
                                    // Every status other than "1" shows "Declined" for two seconds
                                    // and then idle, including a timeout that was voided above.
                                    String msg_declined = BuildDisplayMessageJson("Declined");
                                    OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                    Thread.Sleep(2000);

                                    msg_declined = BuildDisplayIdleJson();
                                    OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));
                                }
                                // backwardCount, the backward-insert counter used by error code 1,
                                // restarts after any host answer but not after no answer.
                                backwardCount = 0;  //reset
                            }
                            #region Clear Variables
                            // These completion steps run for every authorization attempt, answered
                            // or not. The card data and fallback flag are cleared, the POS gets
                            // "Transaction Completed", and both transaction stores are cleared.
                            // RemoteClient.TCFlag keeps the true value set above.
                            strFallbackMSD = "";
                            strFallback = "";
                            StringBuilder TransactionCompleted = new StringBuilder();
                            TransactionCompleted.Append("  ");
                            TransactionCompleted.Append("{");
                            TransactionCompleted.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                            TransactionCompleted.Append("\"Message\":\"").Append("Transaction Completed");
                            TransactionCompleted.Append("\"}");
                            buffer = TransactionCompleted.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            TComplete = false;
                            ClearTransaction();
                            PosClientProxy.ClearTransaction();
                            #endregion
                        }
                        else
                        {
                            // With no card stored and manual mode not "1", OK is passed to the
                            // device as a button state, and nothing is cleared.
                            String state = BuildButtonIdJson(status);
                            OnWsEvent(new WsEventArgs(0, state, state.StringToByteArray()));
                        }
                    }
                    catch (Exception err)
                    {
                        
                        Log.Error(" Exception in ButtonId59: " + err.Message);
                    
                        // The catch block uses the instance remoteResponse, which holds the host
                        // response to this press. It is null when the host has not answered yet
                        // or sent no answer, and then nothing is voided.
                        if (remoteResponse != null && remoteResponse.ContainsKey("Stin"))
                        {
                            //Sending Void
                            Log.Error(" Exception in ButtonId59: Sending Void...");
                            // The catch chooses the void request the same way as the timeout path:
                            // BuildJsonFromAuthRequest, or BuildVoidTransactionJson from
                            // OriginalAuthAmount when that returns nothing.
                            string AuthRequest = BuildJsonFromAuthRequest();

                            if (String.IsNullOrEmpty(AuthRequest))
                            {
                                AuthRequest = BuildVoidTransactionJson(remoteResponse["OriginalAuthAmount"].ToString(), "Void", "Credit");
                            }

                            //Convert the JSON string to a Dictionary object  
                            Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);
                            //Instantiate dictionary  
                            Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                            // The void carries the stored response's Stin and OriginalAuthAmount,
                            // so both keys must be present.
                            String jsonReqRemote = Utils.CreateVoidAuthReqJson(3, remoteRQ,
                                remoteResponse["Stin"].ToString(), "Void", remoteResponse["OriginalAuthAmount"].ToString());

                            //Send to POS a "send auth request message"
                            StringBuilder TransactionSent = new StringBuilder();
                            TransactionSent.Append("  ");
                            TransactionSent.Append("{");
                            TransactionSent.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                            TransactionSent.Append("\"Message\":\"").Append("Exception in ButtonId59>>Processing Void Transaction");
                            TransactionSent.Append("\"}");
                            var buffer = TransactionSent.ToString().EncodeMessageToSend();
                            // The POS hears of the void before the blocking host call.
                            sendMessage(buffer);

                            //For TxnControl
                            while (TFlagActive) { };
                            // This call uses the same TFlagActive spin, set and release as the
                            // other host calls in this handler.
                            TFlagActive = true;

                            Log.Info("Exception in ButtonId59>>Void: Send to remote");
                            Dictionary<string, string> voidResponse = RemoteClient.SendRequest(jsonReqRemote);
                            //For TxnControl
                            TFlagActive = false;

                            Log.Info("Exception in ButtonId59>>Void: received response from  remote");
                            // No answer at all reports "Void Failed", as a missing Status does.
                            if (voidResponse != null && voidResponse.ContainsKey("Status"))
                            {
                                // Only a Status of "1" is reported as a void success. Any other
                                // Status value sends nothing to the POS or the device.
                                if (voidResponse["Status"].ToString() == "1")
                                {
                                    
                                    StringBuilder TransactionResult = new StringBuilder();

                                    TransactionResult.Append("  ");
                                    TransactionResult.Append("{");
                                    TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                    TransactionResult.Append("\"Message\":\"").Append("Void Successful");
                                    TransactionResult.Append("\"}");
                                    var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                    sendMessage(buffer_1);
                                    Log.Info("Exception in ButtonId59>>>Transaction Cancelled and Voided");

                                    string msg_authorize = BuildDisplayMessageJson("Void Successful");
                                    OnWsEvent(new WsEventArgs(0, msg_authorize, msg_authorize.StringToByteArray()));
                                    
                                }
                            }
                            else
                            {
                                StringBuilder TransactionResult = new StringBuilder();
                                TransactionResult.Append("  ");
                                TransactionResult.Append("{");
                                TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                TransactionResult.Append("\"Message\":\"").Append("Void Failed");
                                TransactionResult.Append("\"}");
                                var buffer_2 = TransactionResult.ToString().EncodeMessageToSend();
                                sendMessage(buffer_2);
                                Log.Info("Exception in ButtonId59>>>Void Failed");

                                string msg_authorize = BuildDisplayMessageJson("Void Failed");
                                OnWsEvent(new WsEventArgs(0, msg_authorize, msg_authorize.StringToByteArray()));

                            }
                        }
                        else //Declined message
                        {
                            // This path runs both when no host response was stored and when it had
                            // no Stin. The POS is told the Stin is missing, and the device shows
                            // "Null Response" and then idle.
                            StringBuilder TransactionResult = new StringBuilder();
                            TransactionResult.Append("  ");
                            TransactionResult.Append("{");
                            TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                            TransactionResult.Append("\"Message\":\"").Append("Missing Stin in AuthResponse");
                            TransactionResult.Append("\"}");
                            var buffer_3 = TransactionResult.ToString().EncodeMessageToSend();
                            sendMessage(buffer_3);
                            Log.Info("Exception in ButtonId59>>>Could not Void - Missing Stin in AuthResponse");

                            string msg_authorize = BuildDisplayMessageJson("Null Response");
                            OnWsEvent(new WsEventArgs(0, msg_authorize, msg_authorize.StringToByteArray()));

                            Thread.Sleep(2000);

                            String idleCommandResult = BuildDisplayIdleJson();
                            OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));
                        }

                        // Whatever the void outcome, the card data, fallback flag and both
                        // transaction stores are cleared. RemoteClient.TCFlag is left as it was.
                        strFallbackMSD = "";
                        strFallback = "";
                        TComplete = false;
                        ClearTransaction();
                        PosClientProxy.ClearTransaction();
                     }

                }//end of ButtonId59

                else if (strData.LastIndexOf("AuthResponse") != -1)
                {
                    #region AuthResponse

                    // AuthResponse carries the host result of a chip authorization that the device
                    // sent. It becomes an AuthorizationResponse for the POS and is saved as
                    // receiptData. The receipt itself goes out later, when the card is removed
                    // after a SettleResponse.
                    try
                    {
                        // When the text is not valid JSON, every "[ and ]" pair of characters is
                        // rewritten to [ and ], unquoting array values, so
                        // "AdditionalData":"[1,2]" becomes "AdditionalData":[1,2]. Valid text is
                        // left as it is. If the result is still invalid, the parse below throws
                        // into the catch and nothing is sent.
                        if (!ValidateJSON(strData))
                        {
                            Log.Info("AuthResponse>>> Not a valid Json>> ");
                            Log.Debug("AuthResponse>>> Not a valid Json>> " + strData);
                            strData = strData.Replace("\"[", "[");
                            strData = strData.Replace("]\"", "]");

                            Log.Info("AuthResponse>>> Json Fixed>> ");
                            Log.Debug("AuthResponse>>> Json Fixed>> " + strData);
                        }
                        else
                        {
                            Log.Info("AuthResponse>>> Valid Json>> ");
                            Log.Debug("AuthResponse>>> Valid Json>> " + strData);
                        }

                        // sdkAuthResp collects the POS reply for whichever Status case matches
                        // below.
                        StringBuilder sdkAuthResp = new StringBuilder();
                        JObject joResponse = JObject.Parse(strData);

                        // Both fields keep the adjusted text. A non-empty jsonAuthResponse makes a
                        // later TransactionDeclined message send nothing.
                        jsonAuthResponse = strData;
                        authResponseTC = strData;

                        // The brand comes from CardType, else from a top-level "50" key, else the
                        // field keeps its earlier value.
                        if (joResponse.Property("CardType") != null)
                        {
                            strCardBrand = joResponse["CardType"].ToString();
                        }
                        else if (joResponse.Property("50") != null)
                        {
                            strCardBrand = joResponse["50"].ToString();
                        }

                        string tag8A = "";

                        // tag8A starts from the response. For an approval it is replaced by tag 8A
                        // from the stored request when present.
                        if (joResponse.Property("8A") != null)
                        {
                            tag8A = joResponse["8A"].ToString();
                        }

                        if (joResponse["Status"].ToString() == "0")
                        {
                            // The decline path needs jsonAuthRequest, stored by the AuthRequest
                            // branch. If it is empty or lacks transactionData.cardVerification or
                            // emvTags.emvtags, the branch throws into the catch and nothing
                            // reaches the POS.
                            JObject joRequest = JObject.Parse(jsonAuthRequest);

                            // Get the card verification value from the JSON request
                            var cardVerification = joRequest["transactionData"]["cardVerification"].ToString();
                            Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                            string tagName = "";

                            // Tag 50 in the stored request, if present, overrides the brand taken
                            // from the response, and the last tag 50 wins.
                            for (int i = 0; i < joRequest["emvTags"]["emvtags"].Count(); i++)
                            {
                                tagName = joRequest["emvTags"]["emvtags"][i]["tag"].ToString();
                                if (tagName == "50")
                                {
                                    strCardBrand = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                }
                            }

                            //set EntryMethod
                            string strEntryMethod = "";
                            string pinVerified = "";
                            string signature = "";

                            // Only entry codes "3" and "1" get text here. A tap or keyed code
                            // leaves the entry method empty.
                            switch (strPosEntryCode)
                            {
                                case "3":
                                    strEntryMethod = "Chip Read";
                                    break;
                                case "1":
                                    strEntryMethod = "Swiped";
                                    break;
                            }

                            // The PIN and signature mapping from cardVerification is the same as
                            // on the OK path, and strSigLine keeps the result.
                            if (cardVerification == "1" || cardVerification == "3")
                            {
                                pinVerified = "Pin Verified";
                            }

                            if (cardVerification == "2" || cardVerification == "4")
                            {
                                signature = "Signature";
                            }

                            strSigLine = signature;

                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("0").Append('"').Append(',');
                            if (joResponse.Property("Auth_Response") != null)
                            {
                                // Declines show the Auth_Response text without its first three
                                // characters, or "DECLINED" when the key is absent.
                                sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined:" + joResponse["Auth_Response"].ToString().Substring(3)).Append('"').Append(',');
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AuthResponseText\":\"").Append("DECLINED").Append('"').Append(',');
                            }

                            if (joResponse.Property("MaskedPan") != null)
                            {
                                string MaskedPan = "************" + joResponse["MaskedPan"].ToString().Substring(joResponse["MaskedPan"].ToString().Length - 4);
                                sdkAuthResp.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');

                            }

                            // OriginalAuthAmount is required. If it is missing the token is null,
                            // ToString throws, and the catch only logs, so no reply is sent.
                            sdkAuthResp.Append("\"OriginalAuthAmount\":\"").Append(joResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');

                            if (joResponse.Property("PartialAuth") != null)
                            {
                                sdkAuthResp.Append("\"PartialAuth\":\"").Append(joResponse["PartialAuth"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AuthAmount") != null)
                            {
                                sdkAuthResp.Append("\"AuthAmount\":\"").Append(joResponse["AuthAmount"].ToString()).Append('"').Append(',');
                            }

                            sdkAuthResp.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                            sdkAuthResp.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                            sdkAuthResp.Append("\"PinVerified\":\"").Append(pinVerified).Append('"').Append(',');
                            sdkAuthResp.Append("\"Signature\":\"").Append(signature).Append('"').Append(',');
                            sdkAuthResp.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                            if (joResponse.Property("TransId") != null)
                            {
                                sdkAuthResp.Append("\"TransId\":\"").Append(joResponse["TransId"].ToString()).Append('"').Append(',');
                                transIdFromAuthResponse = joResponse["TransId"].ToString();
                            }

                            if (joResponse.Property("Stin") != null)
                            {
                                // The Stin is kept for a later receipt, but this decline reply
                                // does not include it.
                                strStin = joResponse["Stin"].ToString();
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }

                        }
                        else if (joResponse["Status"].ToString() == "1")
                        {
                            // For an approval, ApprovalCode and OriginalAuthAmount are required.
                            // The EMV receipt fields below are added only when the authorization
                            // request was stored.
                            string tag = "";
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("1").Append('"').Append(',');
                            sdkAuthResp.Append("\"ApprovalCode\":\"").Append(joResponse["ApprovalCode"].ToString()).Append('"').Append(',');
                            sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Approved").Append('"').Append(',');

                            if (joResponse.Property("MaskedPan") != null)
                            {
                                string MaskedPan = "************" + joResponse["MaskedPan"].ToString().Substring(joResponse["MaskedPan"].ToString().Length - 4);
                                sdkAuthResp.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');

                            }

                            sdkAuthResp.Append("\"OriginalAuthAmount\":\"").Append(joResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');

                            if (joResponse.Property("PartialAuth") != null)
                            {
                                sdkAuthResp.Append("\"PartialAuth\":\"").Append(joResponse["PartialAuth"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AuthAmount") != null)
                            {
                                sdkAuthResp.Append("\"AuthAmount\":\"").Append(joResponse["AuthAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("RemainingAmount") != null)
                            {
                                sdkAuthResp.Append("\"RemainingAmount\":\"").Append(joResponse["RemainingAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AmountOutstanding") != null)
                            {
                                sdkAuthResp.Append("\"AmountOutstanding\":\"").Append(joResponse["AmountOutstanding"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("TransId") != null)
                            {
                                sdkAuthResp.Append("\"TransId\":\"").Append(joResponse["TransId"].ToString()).Append('"').Append(',');
                                transIdFromAuthResponse = joResponse["TransId"].ToString();
                            }

                            if (joResponse.Property("Stin") != null)
                            {
                                strStin = joResponse["Stin"].ToString();
                            }

                            if (!String.IsNullOrEmpty(jsonAuthRequest))
                            {
                                // Values from the request's emvTags fill the receipt: application
                                // name (9F12), label (50), POS entry mode (9F39), card AID (4F),
                                // TVR (95), issuer application data (9F10), TSI (9B), response
                                // code (8A), cryptogram (9F26), terminal AID (9F06) and CVM
                                // results (9F34).
                                JObject joRequest = JObject.Parse(jsonAuthRequest);

                                // Get the card verification value from the JSON request
                                var cardVerification = joRequest["transactionData"]["cardVerification"].ToString();
                                Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                                string pinVerified = "";
                                string signature = "";
                                string tag9F12 = "";
                                string tag9F39 = "";
                                string tag4F = "";
                                string tag95 = "";
                                string tag9F10 = "";
                                string tag9B = "";
                                string tag50 = "";
                                string tag9F06 = "";
                                string tag9F26 = "";
                                string tag9F34 = "";

                                // Tags are matched by exact upper-case text. A tag listed twice
                                // keeps its last value, and a tag never listed stays empty.
                                for (int i = 0; i < joRequest["emvTags"]["emvtags"].Count(); i++)
                                {
                                    tag = joRequest["emvTags"]["emvtags"][i]["tag"].ToString();
                                    switch (tag)
                                    {
                                        case "9F12":
                                            tag9F12 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "50":
                                            tag50 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F39":
                                            // Tag 9F39 is turned into text for the five
                                            // two-character codes listed, and any other value is
                                            // passed on as received. The entry-code switch below
                                            // can still replace it.
                                            tag9F39 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            // Determine the PosEntryMode per EMVTags to ensure 05 is changed to Chip Read not Swiped
                                            switch (tag9F39)
                                            {
                                                case "01":
                                                    tag9F39 = "Chip Read";
                                                    break;
                                                case "02":
                                                    tag9F39 = "Contectless";
                                                    break;
                                                case "03":
                                                    tag9F39 = "FSwipe";
                                                    break;
                                                case "04":
                                                    tag9F39 = "Keyed";
                                                    break;
                                                case "05":
                                                    tag9F39 = "Swiped";
                                                    break;
                                            }
                                            break;
                                        case "4F":
                                            tag4F = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "95":
                                            tag95 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F10":
                                            tag9F10 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9B":
                                            tag9B = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "8A":
                                            tag8A = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F26":
                                            tag9F26 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F06":
                                            tag9F06 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F34":
                                            tag9F34 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;

                                    }
                                }

                                //process IAD tag (empty when the card sent none)
                                string subTag9F10New = tag9F10.Length > 6 ? tag9F10.Substring(6, tag9F10.Length - 6) : "";

                                // Determine the PosEntryMode per AuthRequest to ensure 05 is changed to Chip Read not Swiped
                                switch (strPosEntryCode)
                                {
                                    // The entry code recorded at card read outranks tag 9F39. For
                                    // example, a 9F39 of "05" first becomes "Swiped", then entry
                                    // code "3" turns it into "Chip Read". Other entry codes keep
                                    // the tag's text.
                                    case "3":
                                        tag9F39 = "Chip Read";
                                        break;
                                    case "1":
                                        tag9F39 = "Swiped";
                                        break;
                                }

                                // CVVM Cardholder verification method for this transaction
                                // Determine the CVM type to correctly Report the receipt

                                int nKPZ = 0;
                                // Each flag is 0 or 1 and is set by at most one case below,
                                // because each switch matches one exact nibble value.
                                int nPIN = 0;
                                int nSIG = 0;
                                int nMOB = 0;

                                // The fifth and sixth hex characters of the TVR (tag 95) are the
                                // two nibbles of byte 3. For "0000048000" they are "0" and "4". A
                                // TVR shorter than 6 characters counts as "0" for both.
                                string tvrHighNibble = tag95.Length > 5 ? tag95.Substring(4, 1) : "0";

                                string tvrLowNibble = tag95.Length > 5 ? tag95.Substring(5, 1) : "0";

                                // Convert.ToInt32 with base 16 reads one hex digit, giving 0 to
                                // 15. A non-hex character throws FormatException into the catch,
                                // and no reply is sent.
                                int lowNibble = Convert.ToInt32(tvrLowNibble, 16);  //since Hex have to convert to int so can compare
                                int highNibble = Convert.ToInt32(tvrHighNibble, 16);

                                // Only a low nibble of exactly 4 sets nMOB. A value such as 6 or
                                // C, which also has that bit, sets nothing.
                                switch (lowNibble)
                                {
                                    case 4:  //Pin Supported but not verified
                                        if ((lowNibble & 4) == 4) nMOB = 1;
                                        break;
                                }

                                // The high nibble likewise counts only as an exact 2, 4 or 8,
                                // setting nSIG, nPIN or nKPZ. Combined values such as 6 or A set
                                // none.
                                switch (highNibble)
                                {
                                    case 2:  //Performed Suspicious List
                                        if ((highNibble & 2) == 2) nSIG = 1;
                                        break;
                                    case 4:  //Forced Online
                                        if ((highNibble & 4) == 4) nPIN = 1;
                                        break;
                                    case 8:  //Manual Key Entry
                                        if ((highNibble & 8) == 8) nKPZ = 1;
                                        break;
                                }

                                // Signature is the default, and PIN replaces it only in the cases
                                // below. With cardVerification "1", PIN is reported only when nMOB
                                // is the sole flag: TVR 0000048000 gives PIN verified, but
                                // 0000448000 keeps Signature because its high nibble 4 sets nPIN.
                                // "3" always gives PIN, and any other value gives Signature.
                                signature = "Signature";

                                if (cardVerification == "1")
                                {
                                    if (nMOB == 1 && nKPZ == 0 && nPIN == 0 && nSIG == 0)
                                    {
                                        pinVerified = "Pin Verified";
                                        signature = "";
                                    }
                                }
                                else if (cardVerification == "3")
                                {
                                    pinVerified = "Pin Verified";
                                    signature = "";
                                }
                                else
                                {
                                    signature = "Signature";
                                }
                                // A 9F34 (CVM results) method of "03" or "05" is PIN plus
                                // signature, so both are reported. This overrides the choice made
                                // above. A 9F34 shorter than 2 characters changes nothing.
                                switch (tag9F34.Length > 1 ? tag9F34.Substring(0, 2) : "")
                                {
                                    case "03":
                                    case "05":
                                        pinVerified = "Pin Verified";
                                        signature = "Signature";
                                        break;
                                }
                                // strSigLine keeps the final choice for the signature decision
                                // made on card removal.
                                strSigLine = signature;

                                // The brand is replaced by tag 50 from the request, even when the
                                // request had none and tag50 is empty.
                                strCardBrand = tag50;

                                // The approval fields after this point come from the EMV values
                                // collected above, so they are empty when a tag was absent.
                                sdkAuthResp.Append("\"ApplicationName\":\"").Append(tag9F12).Append('"').Append(',');
                                sdkAuthResp.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                                sdkAuthResp.Append("\"CardEntryMethod\":\"").Append(tag9F39).Append('"').Append(',');
                                sdkAuthResp.Append("\"PinVerified\":\"").Append(pinVerified).Append('"').Append(',');
                                sdkAuthResp.Append("\"Signature\":\"").Append(signature).Append('"').Append(',');
                                sdkAuthResp.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');
                                sdkAuthResp.Append("\"AIDCard\":\"").Append(tag4F).Append('"').Append(',');
                                sdkAuthResp.Append("\"TVR\":\"").Append(tag95).Append('"').Append(',');
                                sdkAuthResp.Append("\"IAD\":\"").Append(tag9F10).Append('"').Append(',');
                                // CVR is the IAD from its seventh character on, or empty when the
                                // IAD has six characters or fewer.
                                sdkAuthResp.Append("\"CVR\":\"").Append(subTag9F10New).Append('"').Append(',');
                                sdkAuthResp.Append("\"TSI\":\"").Append(tag9B).Append('"').Append(',');
                                sdkAuthResp.Append("\"ARC\":\"").Append(tag8A).Append('"').Append(',');
                                sdkAuthResp.Append("\"TC\":\"").Append(tag9F26).Append('"').Append(',');
                                sdkAuthResp.Append("\"AIDTerminal\":\"").Append(tag9F06).Append('"').Append(',');

                                if (joResponse.Property("Stin") != null)
                                {
                                    sdkAuthResp.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                                }

                                if (joResponse.Property("Token") != null)
                                {
                                    sdkAuthResp.Append("\"Token\":\"").Append(joResponse["Token"].ToString()).Append('"').Append(',');
                                }

                                if (joResponse.Property("AdditionalData") != null)
                                {
                                    sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                    sdkAuthResp.Append("}");
                                }
                                else
                                {
                                    sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                    sdkAuthResp.Append("\"}");
                                }
                            }

                        }
                        else if (joResponse["Status"].ToString() == "2")
                        {
                            // Status "2" sends the decline text plus Stin, ErrorText and
                            // AdditionalData when present. It does not change strStin.
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                            sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');

                            if (joResponse.Property("Stin") != null)
                            {
                                sdkAuthResp.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("ErrorText") != null)
                            {
                                sdkAuthResp.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }
                        }
                        else if (joResponse["Status"].ToString() == "3")
                        {
                            // Status "3" is like "2" but also names the card holder from
                            // cardHolderName.
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("3").Append('"').Append(',');
                            sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');
                            sdkAuthResp.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                            if (joResponse.Property("Stin") != null)
                            {
                                sdkAuthResp.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("ErrorText") != null)
                            {
                                sdkAuthResp.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }
                        }

                        // A Status outside "0" to "3" leaves the builder empty, so an empty text
                        // is saved and sent.
                        String sdkResponse = sdkAuthResp.ToString();

                        receiptData = sdkResponse;

                        Log.Info(" Receipt Data: ");
                        Log.Debug(" Receipt Data: " + receiptData);

                        //Response to POS
                        var buffer = sdkResponse.EncodeMessageToSend();
                        sendMessage(buffer);

                    }
                    catch (Exception err)
                    {
                        Log.Error(DateTime.Now+" Exception AuthResponse: " + err.Message);
                    }
                    // This console line runs whether or not the branch succeeded and reports
                    // TFlagActive.
                    Console.WriteLine("Exiting AUthResponse- TFlagActive=" + TFlagActive.ToString());
                    #endregion

                }//end of AuthResponse
                else if (strData.LastIndexOf("AuthResponse_0_2") != -1)
                { 
                    #region AuthResponse
                    // The input handling matches the AuthResponse branch. Invalid JSON has its
                    // quoted arrays unquoted, the text is saved in jsonAuthResponse and
                    // authResponseTC, and the brand comes from CardType or key 50.
                    try
                    { 
                        if (!ValidateJSON(strData))
                        {
                            Log.Info("AuthResponse>>> Not a valid Json>> ");
                            Log.Debug("AuthResponse>>> Not a valid Json>> " + strData);
                            strData = strData.Replace("\"[", "[");
                            strData = strData.Replace("]\"", "]");

                            Log.Info("AuthResponse>>> Json Fixed>> ");
                            Log.Debug("AuthResponse>>> Json Fixed>> " + strData);
                        }
                        else
                        {
                            Log.Info("AuthResponse>>> Valid Json>> ");
                            Log.Debug("AuthResponse>>> Valid Json>> " + strData);
                        }

                        StringBuilder sdkAuthResp = new StringBuilder();
                        JObject joResponse = JObject.Parse(strData);

                        jsonAuthResponse = strData;
                        authResponseTC = strData;

                        if (joResponse.Property("CardType") != null)
                        {
                            strCardBrand = joResponse["CardType"].ToString();
                        }
                        else if (joResponse.Property("50") != null)
                        {
                            strCardBrand  = joResponse["50"].ToString();
                        }

                        // This variant has cases for Status "0", "2" and "3" only, and any other
                        // Status leaves the reply empty. Its decline reply also reports
                        // RemainingAmount and AmountOutstanding when present.
                        if (joResponse["Status"].ToString() == "0")
                        {

                            // As in the AuthResponse branch, the decline needs the stored
                            // jsonAuthRequest with its cardVerification and EMV tags.
                            JObject joRequest = JObject.Parse(jsonAuthRequest);

                            // Get the card verification value from the JSON request
                            var cardVerification = joRequest["transactionData"]["cardVerification"].ToString();
                            Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                            string tagName = "";

                            for (int i = 0; i < joRequest["emvTags"]["emvtags"].Count(); i++)
                            {
                                tagName = joRequest["emvTags"]["emvtags"][i]["tag"].ToString();
                                if (tagName == "50")
                                {
                                    strCardBrand = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                }
                            }

                            //set EntryMethod
                            string strEntryMethod = "";
                            string pinVerified = "";
                            string signature = "";

                            switch (strPosEntryCode)
                            {
                                case "3":
                                    strEntryMethod = "Chip Read";
                                    break;
                                case "1":
                                    strEntryMethod = "Swiped";
                                    break;
                            }

                            if (cardVerification == "1" || cardVerification == "3")
                            {
                                pinVerified = "Pin Verified";
                            }

                            if (cardVerification == "2" || cardVerification == "4")
                            {
                                signature = "Signature";
                            }

                            strSigLine = signature;
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("0").Append('"').Append(',');

                            if (joResponse.Property("Auth_Response") != null)
                            {
                                sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined:" + joResponse["Auth_Response"].ToString().Substring(3)).Append('"').Append(',');
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AuthResponseText\":\"").Append("DECLINED").Append('"').Append(',');
                            }

                            if (joResponse.Property("MaskedPan") != null)
                            {
                                string MaskedPan = "************" + joResponse["MaskedPan"].ToString().Substring(joResponse["MaskedPan"].ToString().Length - 4);
                                sdkAuthResp.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');

                            }

                            sdkAuthResp.Append("\"OriginalAuthAmount\":\"").Append(joResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');

                            if (joResponse.Property("PartialAuth") != null)
                            {
                                sdkAuthResp.Append("\"PartialAuth\":\"").Append(joResponse["PartialAuth"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AuthAmount") != null)
                            {
                                sdkAuthResp.Append("\"AuthAmount\":\"").Append(joResponse["AuthAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("RemainingAmount") != null)
                            {
                                sdkAuthResp.Append("\"RemainingAmount\":\"").Append(joResponse["RemainingAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AmountOutstanding") != null)
                            {
                                sdkAuthResp.Append("\"AmountOutstanding\":\"").Append(joResponse["AmountOutstanding"].ToString()).Append('"').Append(',');
                            }

                            sdkAuthResp.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                            sdkAuthResp.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                            sdkAuthResp.Append("\"PinVerified\":\"").Append(pinVerified).Append('"').Append(',');
                            sdkAuthResp.Append("\"Signature\":\"").Append(signature).Append('"').Append(',');
                            sdkAuthResp.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                            if (joResponse.Property("TransId") != null)
                            {
                                sdkAuthResp.Append("\"TransId\":\"").Append(joResponse["TransId"].ToString()).Append('"').Append(',');
                                transIdFromAuthResponse = joResponse["TransId"].ToString();
                            }

                            if (joResponse.Property("Stin") != null)
                            {
                                strStin = joResponse["Stin"].ToString();
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }

                        }

                        else if (joResponse["Status"].ToString() == "2")
                        {
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                            sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');

                            if (joResponse.Property("Stin") != null)
                            {
                                sdkAuthResp.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("ErrorText") != null)
                            {
                                sdkAuthResp.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }
                        }
                        else if (joResponse["Status"].ToString() == "3")
                        {
                            sdkAuthResp.Append("  ");
                            sdkAuthResp.Append("{");
                            sdkAuthResp.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sdkAuthResp.Append("\"Status\":\"").Append("3").Append('"').Append(',');
                            sdkAuthResp.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');
                            sdkAuthResp.Append("\"CardHolderName\":\"").Append(cardHolderName).Append('"').Append(',');

                            if (joResponse.Property("Stin") != null)
                            {
                                sdkAuthResp.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("ErrorText") != null)
                            {
                                sdkAuthResp.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AdditionalData") != null)
                            {
                                sdkAuthResp.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                sdkAuthResp.Append("}");
                            }
                            else
                            {
                                sdkAuthResp.Append("\"AdditionalData\":\"").Append("");
                                sdkAuthResp.Append("\"}");
                            }
                        }

                        // receiptData takes this reply text for the later receipt.
                        receiptData = sdkAuthResp.ToString();

                        Log.Info(" Receipt Data: ");
                        Log.Debug(" Receipt Data: " + receiptData);

                        //Response to POS
                        var buffer = sdkAuthResp.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception AuthResponse: " + err.Message);
                    }
                    Console.WriteLine("Exiting AUthResponse- TFlagActive=" + TFlagActive.ToString());
                    #endregion

                }//end of AuthResponse_0_2
                else if (strData.LastIndexOf("ErrorResponseCode") != -1)
                {
                    try
                    {
                        StringBuilder ErrorResponseCode = new StringBuilder();

                        // ErrorResponseCode is compared with "990", "1", "2" and "88" in separate
                        // if statements. A code matching none sends nothing, and TFlagActive is
                        // lowered at the end either way.
                        JObject joRequest = JObject.Parse(strData);

                        // 990 means the chip card was removed. The POS is told, cardRemoved is
                        // set, and the device goes idle only when RemoteClient.TCFlag is false.
                        if (joRequest["ErrorResponseCode"].ToString() == "990")
                        {
                            ErrorResponseCode.Append("  ");
                            ErrorResponseCode.Append("{");
                            ErrorResponseCode.Append("\"Response\":\"").Append("TransactionComplete").Append('"').Append(',');
                            ErrorResponseCode.Append("\"Message\":\"").Append("Chip Card Removed");
                            ErrorResponseCode.Append("\"}");
                            var buffer = ErrorResponseCode.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            cardRemoved = true;

                            //cardRemoved only if transaction is not EMV Receipt
                            if (!RemoteClient.TCFlag)
                            {
                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                            }
                            Log.Info(" Chip Card Removed....SettleFlag= " + settleRspFlag);

                            // The entry code is cleared, so the next card read sets it afresh.
                            strPosEntryCode = "";

                            try
                            {
                                JObject posData = JObject.Parse(strDeviceInfo);

                                // Receipt data is sent on removal only after a SettleResponse set
                                // settleRspFlag. A chip transaction therefore sends its receipt
                                // after both the authorization and the settlement have arrived.
                                if (settleRspFlag)
                                {
                                    if (strSigFlag == "1" && strSigLine == "Signature")
                                    {
                                        // Only the one TERM value checked here gets a signature
                                        // request, and the receipt then follows from the sigpoints
                                        // branch.
                                        if (posData["TERM"].ToString() == "iSC250")
                                        {
                                            Log.Info(" Building Pos Signature Request for iSC250...");
                                            //Request Signature from Device
                                            string AuthRequest = BuildPosSigRequest();
                                            OnWsEvent(new WsEventArgs(0, AuthRequest, AuthRequest.StringToByteArray()));
                                        }
                                        else
                                        {
                                            Log.Info(" Not a Signature Capable Device so create Receipt only...");
                                            //send not terminal supported message to pos
                                            StringBuilder TransactionResult = new StringBuilder();
                                            TransactionResult.Append("  ");
                                            TransactionResult.Append("{");
                                            TransactionResult.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                                            TransactionResult.Append("\"Message\":\"").Append("Terminal not supported for signature");
                                            TransactionResult.Append("\"}");
                                            buffer = TransactionResult.ToString().EncodeMessageToSend();
                                            sendMessage(buffer);

                                            //send without cardholdername since it's not captured
                                            string AuthRequest = BuildReceiptTransactionJson();
                                            Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);

                                            //Instantiate dictionary  
                                            Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                                            // The receipt request carries strStin and receiptData,
                                            // the reply text saved by the AuthResponse branch.
                                            String jsonReqRemote = Utils.CreateReceiptReqJson(3, remoteRQ, strStin, receiptData);

                                            //For TxnControl
                                            while (TFlagActive) { };
                                            // TFlagActive is claimed here but not released in this
                                            // block. It is released at the end of the
                                            // ErrorResponseCode branch.
                                            TFlagActive = true;
                                            Log.Info("Receipt: Send to remote");
                                            Dictionary<string, string> ReceiptRsp = RemoteClient.SendRequest(jsonReqRemote);
                                            Log.Info("Receipt: received response from  remote");

                                            StringBuilder AuthResponse_0_1 = new StringBuilder();

                                            if (ReceiptRsp == null)
                                            {
                                                AuthResponse_0_1.Append("  ");
                                                AuthResponse_0_1.Append("{");
                                                AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                AuthResponse_0_1.Append("\"Message\":\"").Append("No Receipt Response Received");
                                                AuthResponse_0_1.Append("\"}");
                                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                sendMessage(buffer);

                                                Log.Info("Receipt Response not received, place Settle data into UnSentFile folder");

                                                // When the host did not answer, the unsent receipt
                                                // file is named after strStin.
                                                UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{strStin}", jsonReqRemote);
                                            }
                                            else
                                            {
                                                if (ReceiptRsp["Status"].ToString() == "1")
                                                {
                                                    AuthResponse_0_1.Append("  ");
                                                    AuthResponse_0_1.Append("{");
                                                    AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                    AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt DataSent Successfully");
                                                    AuthResponse_0_1.Append("\"}");
                                                }
                                                else if (ReceiptRsp["Status"].ToString() != "1" && ReceiptRsp["Stin"].ToString() != "")
                                                {
                                                    AuthResponse_0_1.Append("  ");
                                                    AuthResponse_0_1.Append("{");
                                                    AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                    AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt Data could not be sent");
                                                    AuthResponse_0_1.Append("\"}");
                                                    Log.Info("Receipt Response status not 1, place Settle data into UnSentFile folder");

                                                    UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{ReceiptRsp["Stin"]}", jsonReqRemote);
                                                }
                                                //Response to POS for APPROVED
                                                buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                                sendMessage(buffer);

                                                insertCount = 0; //reset chip insert count
                                            }
                                        }
                                        settleRspFlag = false;

                                    }
                                    else //Transaction is PIN entered or SigFlag is Off so just only send Receipt data
                                    {
                                        // PIN-verified cards, or any card when strSigFlag is not
                                        // "1", send the receipt at once, with the same unsent-file
                                        // handling as above.
                                        Log.Info("Transaction is PIN entered or SigFlag is Off so just only send Receipt data");
                                        string AuthRequest = BuildReceiptTransactionJson();
                                        Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);

                                        //Instantiate dictionary  
                                        Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                                        // The request shape matches the signature-less receipt
                                        // above: receipt JSON, strStin and receiptData.
                                        String jsonReqRemote = Utils.CreateReceiptReqJson(3, remoteRQ, strStin, receiptData);

                                        //For TxnControl
                                        while (TFlagActive) { };
                                        TFlagActive = true;
                                        
                                        Log.Info("Receipt: Send to remote");
                                        Dictionary<string, string> ReceiptRsp = RemoteClient.SendRequest(jsonReqRemote);
                                        Log.Info("Receipt: received response from  remote");

                                        StringBuilder AuthResponse_0_1 = new StringBuilder();

                                        if (ReceiptRsp == null)
                                        {
                                            AuthResponse_0_1.Append("  ");
                                            AuthResponse_0_1.Append("{");
                                            AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                            AuthResponse_0_1.Append("\"Message\":\"").Append("No Receipt Response Received");
                                            AuthResponse_0_1.Append("\"}");
                                            buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                            sendMessage(buffer);

                                            Log.Info("Receipt Response not received, place Settle data into UnSentFile folder");

                                            UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{strStin}", jsonReqRemote);
                                        }
                                        else
                                        {
                                            if (ReceiptRsp["Status"].ToString() == "1")
                                            {
                                                AuthResponse_0_1.Append("  ");
                                                AuthResponse_0_1.Append("{");
                                                AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt DataSent Successfully");
                                                AuthResponse_0_1.Append("\"}");
                                            }
                                            else if (ReceiptRsp["Status"].ToString() != "1" && ReceiptRsp["Stin"].ToString() != "")
                                            {
                                                AuthResponse_0_1.Append("  ");
                                                AuthResponse_0_1.Append("{");
                                                AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                                AuthResponse_0_1.Append("\"Message\":\"").Append("Receipt Data could not be sent");
                                                AuthResponse_0_1.Append("\"}");
                                                Log.Info("Receipt Response status not 1, place Settle data into UnSentFile folder");

                                                UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{ReceiptRsp["Stin"]}", jsonReqRemote);
                                            }
                                            //Response to POS for APPROVED
                                            buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                                            sendMessage(buffer);

                                            insertCount = 0; //reset chip insert count
                                        }
                                    }
                                }

                            }
                            catch (Exception err)
                            {
                                // Any error in the receipt work is only logged, and the clear
                                // steps below still run.
                                Log.Error(" Exception: " + err.Message);
                            }

                            #region Clear Transaction
                            //For TxnControl
                            TComplete = false;
                            // Removal always ends the transaction: strPosAdditionalData and both
                            // transaction stores are cleared.
                            strPosAdditionalData = "";
                            ClearTransaction();
                            PosClientProxy.ClearTransaction();

                            Log.Info("+++++++++++++++++++++++++++++++++++CARD REMOVED - TRANSACTION COMPLETE++++++++++++++++++++++++++++TComplete flag = " +TComplete.ToString());
                            #endregion
                        }

                        //error card read in EMV/NFC
                        if (joRequest["ErrorResponseCode"].ToString() == "1")
                        {
                            // Code 1 is a chip or contactless read error. The first three errors
                            // raise backwardCount and ask the device to read again with
                            // BuildEnableCardReaderSwipe. At the fourth, with backwardCount at 3,
                            // the device is switched to BuildEnableCardReaderMSF and strFallback
                            // becomes "1". backwardCount goes back to 0 after an OK that reached
                            // the host.
                            try
                            {
                                ErrorResponseCode.Append("  ");
                                ErrorResponseCode.Append("{");
                                ErrorResponseCode.Append("\"Response\":\"").Append("TransactionComplete").Append('"').Append(',');
                                ErrorResponseCode.Append("\"Message\":\"").Append("Error Card read");
                                ErrorResponseCode.Append("\"}");
                                var buffer = ErrorResponseCode.ToString().EncodeMessageToSend();
                                sendMessage(buffer);

                                Log.Info("Error Card read, ErrorResponseCode=" + joRequest["ErrorResponseCode"].ToString());

                                if (backwardCount > 2)
                                {
                                    Log.Info("Backward Insert swipe Count: " + backwardCount);

                                    // posData supplies the transaction type and amount used to
                                    // re-enable the reader.
                                    string prompt = BuildEnableCardReaderMSF(posData["transactionType"], posData["amount"]);
                                    OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));
                                    strFallback = "1";
                                }
                                else
                                {
                                    Log.Info("Backward Insert Prompt Count: " + backwardCount);
                                    backwardCount++;

                                    string prompt = BuildEnableCardReaderSwipe(posData["transactionType"], posData["amount"]);
                                    OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));
                                }

                            }
                            catch(Exception ex)
                            {
                                Log.Info("Exception in ErrorResponseCode 1 : " + ex.Message);
                            }
                        }

                        if (joRequest["ErrorResponseCode"].ToString() == "2")
                        {
                            

                            // Code 2 is a cancel. The POS gets Transaction Cancelled, the device
                            // goes idle, and the transaction is cleared even if sending failed.
                            try
                            {
                                ErrorResponseCode.Append("  ");
                                ErrorResponseCode.Append("{");
                                ErrorResponseCode.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                ErrorResponseCode.Append("\"Message\":\"").Append("Transaction Cancelled");
                                ErrorResponseCode.Append("\"}");
                                var buffer = ErrorResponseCode.ToString().EncodeMessageToSend();
                                sendMessage(buffer);

                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));
                            }
                            catch (Exception err)
                            {
                                Log.Error(" Exception in ErrorResponseCode 2: " + err.Message);
                            }

                            //For TxnControl
                            TComplete = false;
                            RemoteClient.TCFlag = false;
                            ClearTransaction();
                            PosClientProxy.ClearTransaction();
                        }//end of 2


                        if (joRequest["ErrorResponseCode"].ToString() == "88")
                        {
                            // Code 88 counts swipe read errors. The first two only notify the POS.
                            ErrorResponseCode.Append("  ");
                            ErrorResponseCode.Append("{");
                            ErrorResponseCode.Append("\"Response\":\"").Append("TransactionComplete").Append('"').Append(',');
                            ErrorResponseCode.Append("\"Message\":\"").Append("Error Card read");
                            ErrorResponseCode.Append("\"}");
                            var buffer = ErrorResponseCode.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            Log.Info("Error Card read, ErrorResponseCode=" + joRequest["ErrorResponseCode"].ToString());

                            // swipeCount is raised before the test, so the third code-88 error,
                            // bringing it to 3, switches the reader with BuildEnableCardReaderMSF
                            // and sets strFallback to "1".
                            swipeCount++;
                            if (swipeCount > 2)
                            {
                                Log.Info("Card Swipe Count : " + swipeCount);

                                string prompt = BuildEnableCardReaderMSF(posData["transactionType"], posData["amount"]);
                                OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));
                                strFallback = "1";
                            }
                        }


                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception ErrorResponseCode: " + err.Message);
                    }

                    // Every ErrorResponseCode message ends with TFlagActive lowered, which also
                    // releases the claim made by the receipt paths above.
                    TFlagActive = false;

                }//end of ErrorResponseCode
                else if (strData.LastIndexOf("AuthRequest") != -1)
                {
                    try
                    {
                        // The device's authorization request is kept in jsonAuthRequest, and the
                        // AuthResponse branches read its cardVerification and EMV tags. The POS is
                        // then told not to remove the card.
                        jsonAuthRequest = strData;
                        StringBuilder TransactionSent = new StringBuilder();
                        TransactionSent.Append("  ");
                        TransactionSent.Append("{");
                        TransactionSent.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                        TransactionSent.Append("\"Message\":\"").Append("Transaction Processing, Do Not remove card");
                        TransactionSent.Append("\"}");
                        var buffer = TransactionSent.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception in AuthRequest: " + err.Message);
                    }
                    Console.WriteLine("Exiting AuthRequest: TFlagActive=" + TFlagActive.ToString());
                }//end of AuthRequest
                else if (strData.LastIndexOf("SettleResponse") != -1)
                {
                    try
                    {
                        // Invalid JSON gets the same unquoting of arrays as the AuthResponse
                        // branch.
                        if (!ValidateJSON(strData))
                        {
                            Log.Info("SettleResponse>>> Not a valid Json>> ");
                            Log.Debug("SettleResponse>>> Not a valid Json>> " + strData);
                            strData = strData.Replace("\"[", "[");
                            strData = strData.Replace("]\"", "]");

                            
                        }
                        else
                        {
                           
                            Log.Debug("SettleResponse>>> Valid Json>> " + strData);
                        }

                        // settleRspFlag is set before parsing, so even a settlement message that
                        // fails to parse lets the next card removal send the receipt.
                        settleRspFlag = true;  //wait for card removed to receipt and overall flow ok

                        StringBuilder sb = new StringBuilder();
                        JObject joResponse = JObject.Parse(strData);

                        // Tag 9F34 in the settlement, if present, replaces strCVM. Otherwise the
                        // CVM reply carries the value left from before.
                        if (joResponse.Property("9F34") != null)
                        {
                            strCVM = joResponse["9F34"].ToString();
                        }

                        // A card that approved offline had no authorisation, so the receipt goes
                        // with the Stin of this settlement.
                        if (strStin == "" && joResponse.Property("Stin") != null)
                        {
                            strStin = joResponse["Stin"].ToString();
                        }
                        
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("SettleResponse").Append('"').Append(',');
                        // The reply reports strCVM, closing the value with "\"}".
                        sb.Append("\"CVM\":\"").Append(strCVM);
                        sb.Append("\"}");
                        var buffer = sb.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                        settleRspFlag = true;
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception in SettleResponse: " + err.Message);
                    }
                    Log.Info(" SettleRspFlag: " + settleRspFlag);
                }//end of settle response
                else if (strData.LastIndexOf("CardInserted") != -1)
                {
                    try
                    {
                        // A card insertion is only reported to the POS, and no field changes.
                        StringBuilder cardRead = new StringBuilder();
                        cardRead.Append("  ");
                        cardRead.Append("{");
                        cardRead.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        cardRead.Append("\"Message\":\"").Append("Card Inserted");
                        cardRead.Append("\"}");
                        var buffer = cardRead.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }

                }//end of CardInserted
                else if (strData.LastIndexOf("NoServiceCode") != -1)
                {
                    try
                    {
                        // A read without a service code ends the transaction. The POS is told, the
                        // device goes idle, and all transaction state is cleared even if sending
                        // failed.
                        StringBuilder NoServiceCode = new StringBuilder();
                        NoServiceCode.Append("  ");
                        NoServiceCode.Append("{");
                        NoServiceCode.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        NoServiceCode.Append("\"Message\":\"").Append("No Service Code - Try again!");
                        NoServiceCode.Append("\"}");
                        var buffer = NoServiceCode.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }

                    //For TxnControl
                    TComplete = false;
                    RemoteClient.TCFlag = false;
                    ClearTransaction();
                    PosClientProxy.ClearTransaction();
                }//end of NoServiceCode
                else if (strData.LastIndexOf("DamagedChipCard") != -1)
                {
                    // damagedCard is set before parsing, so it holds even if the message cannot be
                    // parsed.
                    damagedCard = true;

                    try
                    {
                        JObject jo = JObject.Parse(strData);
                        // Only a cardType equal to the one brand name tested gets a CardRead
                        // notice and a Status "2" AuthorizationResponse. Other brands send
                        // nothing.
                        if (jo["cardType"].ToString() == "Visa")
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("  ");
                            sb.Append("{");
                            sb.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            sb.Append("\"Message\":\"").Append("Declined: Card Not Accepted ");
                            sb.Append("\"}");
                            var buffer = sb.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            sb.Clear();
                            sb.Append("  ");
                            sb.Append("{");
                            sb.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            sb.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                            sb.Append("\"AuthResponseText\":\"").Append("Declined: Card Not Accepted");
                            sb.Append("\"}");
                            buffer = sb.ToString().EncodeMessageToSend();
                            sendMessage(buffer);
                        }

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }

                }//end of DamagedChipCard
                else if (strData.LastIndexOf("MSD") != -1)
                {
                    // This is a swipe. Entry code "1" is set and the raw message is kept in
                    // strFallbackMSD, where ButtonId59 later finds it.
                    strPosEntryCode = "1";

                    strFallbackMSD = strData;

                    StringBuilder CardRead = new StringBuilder();
                    CardRead.Append("  ");
                    CardRead.Append("{");
                    CardRead.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                    CardRead.Append("\"Message\":\"").Append("Card is Swiped");
                    CardRead.Append("\"}");
                    var buffer = CardRead.ToString().EncodeMessageToSend();
                    // The POS hears "Card is Swiped" before the brand check, so a refused card
                    // gets that notice first.
                    sendMessage(buffer);

                    // This branch has no try. Invalid JSON or a missing pan sends the exception to
                    // the caller, leaving strFallbackMSD set.
                    JObject joCardData = JObject.Parse(strFallbackMSD);
                    string pan = joCardData["pan"].ToString();
                    string cardType = "unknown";

                    switch (pan.Substring(0, 1))
                    {
                        case "3":
                            cardType = "American Express";
                            // A refused brand shows a message, sends the POS a refusal, waits two
                            // seconds, returns the device to idle and returns before the amount
                            // step.
                            if (strAMEX == "0")
                            {
                                string msg_declined = BuildDisplayMessageJson("Amex not Accepted");
                                OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                StringBuilder TransactionResult = new StringBuilder();

                                TransactionResult.Append("  ");
                                TransactionResult.Append("{");
                                TransactionResult.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                TransactionResult.Append("\"Message\":\"").Append("American Express not Accepted, Please try an accepted card type.");
                                TransactionResult.Append("\"}");
                                var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                sendMessage(buffer_1);

                                Thread.Sleep(2000);

                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                                strFallbackMSD = "";
                                return;
                            }
                            break;
                        case "4":
                            cardType = "Visa";
                            if (strVISA == "0")
                            {
                                string msg_declined = BuildDisplayMessageJson("Visa not Accepted");
                                OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                StringBuilder TransactionResult = new StringBuilder();
                                TransactionResult.Append("  ");
                                TransactionResult.Append("{");
                                TransactionResult.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                TransactionResult.Append("\"Message\":\"").Append("Visa not Accepted, Please try an accepted card type.");
                                TransactionResult.Append("\"}");
                                var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                sendMessage(buffer_1);

                                Thread.Sleep(2000);

                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                                strFallbackMSD = "";
                                return;
                            }
                            break;
                        case "2":
                        case "5":
                            cardType = "Master Card";
                            if (strMC == "0")
                            {
                                string msg_declined = BuildDisplayMessageJson("MasterCard not Accepted");
                                OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                StringBuilder TransactionResult = new StringBuilder();
                                TransactionResult.Append("  ");
                                TransactionResult.Append("{");
                                TransactionResult.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                TransactionResult.Append("\"Message\":\"").Append("MasterCard not Accepted, Please try an accepted card type.");
                                TransactionResult.Append("\"}");
                                var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                sendMessage(buffer_1);

                                Thread.Sleep(2000);

                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                                strFallbackMSD = "";
                                return;
                            }
                            break;
                        case "6":
                            cardType = "Discover";
                            if (strDISC == "0")
                            {
                                string msg_declined = BuildDisplayMessageJson("Discover not Accepted");
                                OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                                StringBuilder TransactionResult = new StringBuilder();
                                TransactionResult.Append("  ");
                                TransactionResult.Append("{");
                                TransactionResult.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                TransactionResult.Append("\"Message\":\"").Append("Discover not accepted, Please try an accepted card type.");
                                TransactionResult.Append("\"}");
                                var buffer_1 = TransactionResult.ToString().EncodeMessageToSend();
                                sendMessage(buffer_1);

                                Thread.Sleep(2000);

                                String idleCommandResult = BuildDisplayIdleJson();
                                OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                                strFallbackMSD = "";
                                return;
                            }
                            break;
                    }

          
                    // Mode "0" asks the device for the amount. Mode "1" sends the card data to the
                    // POS now and shows a wait text. Any other mode sends neither.
                    if (strManualMode == "0")
                    {
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process card swipe data to POS
                        StringBuilder sb = new StringBuilder();
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        // The card-data reply uses the same First6, Last4, track 1 name and mask
                        // rules as the OK path, and serviceCode comes from the message.
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(joCardData["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolderName
                        string temp_name = "";
                        if (joCardData.Property("track1data") != null)
                        {
                            string tempTrack = joCardData["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);
                                
                            }
                        }
                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        // The name from track 1 is saved in cardHolderName for the authorization
                        // reply on OK.
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(joCardData["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);
                        Log.Debug("ManualMode Swiped cardData:" + sb.ToString());

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));
                    }

                    // This is set after the return paths, so a refused brand leaves strFallback as
                    // it was, and strFallbackMSD is emptied again so OK cannot authorize it.
                    strFallback = "0";

                }//end of MSD
                else if (strData.LastIndexOf("TAP") != -1)
                {
                    // This is a tap: entry code "6", with the message stored for OK. No brand
                    // refusal is applied to taps.
                    strPosEntryCode = "6";

                    strFallbackMSD = strData;

                    if (strManualMode == "0")
                    {
                        //Prompt to enter amount and display prompt
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process card tap data to POS
                        StringBuilder sb = new StringBuilder();

                        JObject jo = JObject.Parse(strFallbackMSD);
                        string pan = jo["pan"].ToString();
                        string cardType = "unknown";
                        switch (pan.Substring(0, 1))
                        {
                            case "3":
                                cardType = "American Express";
                                break;
                            case "4":
                                cardType = "Visa";
                                break;
                            case "2":
                            case "5":
                                cardType = "Master";
                                break;
                            case "6":
                                cardType = "Discover";
                                break;
                        }

                        //Process All Track Data
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(jo["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolder Name
                        string temp_name = "";
                        if (jo.Property("track1data") != null)
                        {
                            string tempTrack = jo["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);
                                
                            }
                        }

                        //Check if temp_name has been received from key entered
                        if (cardHolderName != "")
                        {
                            temp_name = cardHolderName;
                        }

                        // For a tap, any non-empty cardHolderName already held replaces the track
                        // 1 name, not just for keyed entries.
                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(jo["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));

                    }
                    // strFallback "0" makes a code-"1" read on OK report "Swiped". For a tap the
                    // entry text stays "Tap".
                    strFallback = "0";
                }//end of  LastIndexOf(TAP) != -1
                else if (strData.LastIndexOf("KEYEDIN") != -1)
                {
                    // This is keyed entry: code "9", stored for OK. A cardholder name already in
                    // cardHolderName replaces any track 1 name.
                    strPosEntryCode = "9";

                    strFallbackMSD = strData;

                    if (strManualMode == "0")
                    {
                        //Prompt to enter amount and display prompt
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process keyed card data to POS
                        StringBuilder sb = new StringBuilder();
                        JObject jo = JObject.Parse(strFallbackMSD);
                        string pan = jo["pan"].ToString();
                        string cardType = "unknown";

                        switch (pan.Substring(0, 1))
                        {
                            case "3":
                                cardType = "American Express";
                                break;
                            case "4":
                                cardType = "Visa";
                                break;
                            case "2":
                            case "5":
                                cardType = "Master";
                                break;
                            case "6":
                                cardType = "Discover";
                                break;
                        }

                        //Process All Track Data
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(jo["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolder Name
                        string temp_name = "";
                        if (jo.Property("track1data") != null)
                        {
                            string tempTrack = jo["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);
                                
                            }
                        }

                        // for keyed transactions reset CardHolderName to the CardHolderName received after entry
                        if (strPosEntryCode == "9" && cardHolderName != "")
                        {
                            temp_name = cardHolderName;
                        }

                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(jo["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));

                    }
                    strFallback = "0";
                }//end of  LastIndexOf(KEYEDIN) != -1
                else if (strData.LastIndexOf("DamagedCardFallback") != -1)
                {
                    // This is a swipe after a damaged chip: entry code "1", stored for OK.
                    strPosEntryCode = "1";

                    strFallbackMSD = strData;

                    if (strManualMode == "0")
                    {
                        //Prompt to enter amount and display prompt
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process card swipe data to POS
                        StringBuilder sb = new StringBuilder();
                        JObject jo = JObject.Parse(strFallbackMSD);
                        string pan = jo["pan"].ToString();
                        string cardType = "unknown";

                        switch (pan.Substring(0, 1))
                        {
                            case "3":
                                cardType = "American Express";
                                break;
                            case "4":
                                cardType = "Visa";
                                break;
                            case "2":
                            case "5":
                                cardType = "Master";
                                break;
                            case "6":
                                cardType = "Discover";
                                break;
                        }

                        //Process All Track Data
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(jo["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolder Name
                        string temp_name = "";
                        if (jo.Property("track1data") != null)
                        {
                            string tempTrack = jo["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);

                            }
                        }
                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(jo["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));

                    }
                    // strFallback "1" makes OK report "MSR Fallback" and build the fallback
                    // request with "1".
                    strFallback = "1";

                }//end of DamagedCardFallback
                else if (strData.LastIndexOf("CardProblem") != -1)
                {
                    try
                    {
                        // Chip trouble is only reported, and the transaction stays open.
                        StringBuilder CardOrReaderProblem = new StringBuilder();
                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Message\":\"").Append("Chip Card Problem");
                        CardOrReaderProblem.Append("\"}");
                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of CardProblem
                else if (strData.LastIndexOf("TransactionCancelled") != -1)
                {
                    try
                    {
                        // The cancel is sent as a Status "2" AuthorizationResponse with a masked
                        // PAN built from tag 57.
                        StringBuilder CardOrReaderProblem = new StringBuilder();
                        JObject jo = JObject.Parse(strData);
                        string tag57 = "";
                        string tag50 = "";
                        string temp_stars = "";
                        for (int i = 0; i < jo["tagsList"].Count(); i++)
                        {
                            switch (jo["tagsList"][i]["tag"].ToString())
                            {
                                case "57":
                                    tag57 = jo["tagsList"][i]["value"].ToString();
                                    int separatorIndex = tag57.IndexOf("D");
                                    // Tag 57 is cut to the four characters before its D separator,
                                    // the last four PAN digits. For 12345678901237890D2512 this
                                    // gives 7890, which is sent as ************7890. A D within
                                    // the first four characters makes Substring throw into the
                                    // catch.
                                    tag57 = tag57.Substring(separatorIndex - 4, 4);
                                    break;

                                case "50":
                                    tag50 = jo["tagsList"][i]["value"].ToString();  //cardbrand
                                    break;
                            }
                        }

                        CardOrReaderProblem.Clear();
                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"AuthResponseText\":\"").Append("Transaction Cancelled").Append('"').Append(',');

                        temp_stars = "************" + tag57;
                        CardOrReaderProblem.Append("\"MaskedPan\":\"").Append(temp_stars).Append('"').Append(',');
                        CardOrReaderProblem.Append("\"CardBrand\":\"").Append(strCardBrand);
                        CardOrReaderProblem.Append("\"}");

                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        // RemoteClient.TCFlag is lowered, but the transaction stores are not
                        // cleared here.
                        RemoteClient.TCFlag = false;
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of TransactionCancelled

                else if (strData.LastIndexOf("EntryTimeout") != -1)
                {
                    try
                    {
                        // This is handled like TransactionCancelled, with the text "Entry Timeout
                        // - Transaction Cancelled".
                        StringBuilder CardOrReaderProblem = new StringBuilder();
                        JObject jo = JObject.Parse(strData);
                        string tag57 = "";
                        string tag50 = "";
                        string temp_stars = "";
                        for (int i = 0; i < jo["tagsList"].Count(); i++)
                        {
                            switch (jo["tagsList"][i]["tag"].ToString())
                            {
                                case "57":
                                    tag57 = jo["tagsList"][i]["value"].ToString();
                                    int separatorIndex = tag57.IndexOf("D");
                                    tag57 = tag57.Substring(separatorIndex - 4, 4);
                                    break;

                                case "50":
                                    tag50 = jo["tagsList"][i]["value"].ToString();  //cardbrand
                                    break;
                            }
                        }

                        CardOrReaderProblem.Clear();
                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"AuthResponseText\":\"").Append("Entry Timeout - Transaction Cancelled").Append('"').Append(',');

                        temp_stars = "************" + tag57;
                        CardOrReaderProblem.Append("\"MaskedPan\":\"").Append(temp_stars).Append('"').Append(',');
                        CardOrReaderProblem.Append("\"CardBrand\":\"").Append(strCardBrand);
                        CardOrReaderProblem.Append("\"}");

                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        RemoteClient.TCFlag = false;
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of EntryTimeout
                else if (strData.LastIndexOf("ProblemCardFallback") != -1)
                {
                    // The POS is asked to swipe, and the message is stored for OK.
                    StringBuilder CardOrReaderProblem = new StringBuilder();
                    CardOrReaderProblem.Append("  ");
                    CardOrReaderProblem.Append("{");
                    CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                    CardOrReaderProblem.Append("\"Message\":\"").Append("Chip Card Problem, Please Swipe");
                    CardOrReaderProblem.Append("\"}");
                    var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                    sendMessage(buffer);

                    // This branch stores the card but leaves strPosEntryCode at whatever it was
                    // before.
                    strFallbackMSD = strData;

                    if (strManualMode == "0")
                    {
                        //Prompt to AmountAgreed and display prompt
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process card swipe data to POS
                        StringBuilder sb = new StringBuilder();
                        JObject jo = JObject.Parse(strFallbackMSD);
                        string pan = jo["pan"].ToString();
                        string cardType = "unknown";

                        switch (pan.Substring(0, 1))
                        {
                            case "3":
                                cardType = "American Express";
                                break;
                            case "4":
                                cardType = "Visa";
                                break;
                            case "2":
                            case "5":
                                cardType = "Master";
                                break;
                            case "6":
                                cardType = "Discover";
                                break;
                        }

                        //Process All Track Data
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(jo["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolder Name
                        string temp_name = "";
                        if (jo.Property("track1data") != null)
                        {
                            string tempTrack = jo["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);
                                
                            }
                        }
                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(jo["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));

                    }
                    // strFallback "1" marks this card as a fallback read for the OK request.
                    strFallback = "1";
                }//end of ProblemCardFallback
                else if (strData.LastIndexOf("BackwardCardFallback") != -1)
                {
                    // Like the other fallback reads, the card is stored for OK with entry code
                    // "1", but here no notice goes to the POS before the amount step.
                    strFallbackMSD = strData;
                    strPosEntryCode = "1";

                    if (strManualMode == "0")
                    {
                        //Prompt to AmountAgreed and display prompt
                        string msg_amount_prompt = BuildAmountPromptJson();
                        OnWsEvent(new WsEventArgs(0, msg_amount_prompt, msg_amount_prompt.StringToByteArray()));
                    }
                    else if (strManualMode == "1")
                    {
                        //manually process card swipe data to POS
                        StringBuilder sb = new StringBuilder();
                        JObject jo = JObject.Parse(strFallbackMSD);
                        string pan = jo["pan"].ToString();
                        string cardType = "unknown";

                        switch (pan.Substring(0, 1))
                        {
                            case "3":
                                cardType = "American Express";
                                break;
                            case "4":
                                cardType = "Visa";
                                break;
                            case "2":
                            case "5":
                                cardType = "Master";
                                break;
                            case "6":
                                cardType = "Discover";
                                break;
                        }

                        //Process All Track Data
                        sb.Append("  ");
                        sb.Append("{");
                        sb.Append("\"Response\":\"").Append("CardData").Append('"').Append(',');
                        sb.Append("\"First6\":\"").Append(pan.Substring(0, 6)).Append('"').Append(',');
                        sb.Append("\"Last4\":\"").Append(pan.Substring(pan.Length - 4)).Append('"').Append(',');
                        sb.Append("\"ExpDate\":\"").Append(jo["expDate"].ToString()).Append('"').Append(',');

                        //Process CardHolder Name
                        string temp_name = "";
                        if (jo.Property("track1data") != null)
                        {
                            string tempTrack = jo["track1data"].ToString();

                            //Split The Track
                            int count = tempTrack.Length;
                            int indexHat = tempTrack.IndexOf("^");

                            for (int i = indexHat; i < count; i++)
                            {
                                if (tempTrack.Substring(i + 1, 1) == "^")
                                { break; }

                                temp_name += tempTrack.Substring(i + 1, 1);
       
                            }
                        }
                        sb.Append("\"CardHolderName\":\"").Append(temp_name).Append('"').Append(',');
                        cardHolderName = temp_name;

                        //Process Masked Pan
                        int stars = pan.Length - 10;
                        string mask = "";
                        for (int i = 0; i < stars; i++)
                        {
                            mask += "*";
                        }

                        string MaskedPan = pan.Substring(0, 6) + mask + pan.Substring(pan.Length - 4);

                        sb.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');
                        sb.Append("\"CardType\":\"").Append(cardType).Append('"').Append(',');
                        sb.Append("\"ServiceCode\":\"").Append(jo["serviceCode"].ToString());
                        sb.Append("\"}");

                        var bufferResponse = sb.ToString().EncodeMessageToSend();
                        sendMessage(bufferResponse);

                        String msg_processing = BuildDisplayMessageJson("Please Wait for Total Amount...");
                        OnWsEvent(new WsEventArgs(0, msg_processing, msg_processing.StringToByteArray()));
                    }
                    // strFallback "1" makes OK build the fallback request with "1" and report "MSR
                    // Fallback".
                    strFallback = "1";
                }//end of BackwardCardFallback
                else if (strData.LastIndexOf("ChipCardDetected") != -1)
                {
                    try
                    {
                        // A chip card was swiped. The POS is told to insert it.
                        StringBuilder ChipCardDetected = new StringBuilder();
                        ChipCardDetected.Append("  ");
                        ChipCardDetected.Append("{");
                        ChipCardDetected.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        ChipCardDetected.Append("\"Message\":\"").Append("Chip Card Detected, Please Insert Card");
                        ChipCardDetected.Append("\"}");
                        var buffer = ChipCardDetected.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        // The reader is re-enabled with BuildEnableCardReaderMSD using posData's
                        // transaction type and amount.
                        string prompt = BuildEnableCardReaderMSD(posData["transactionType"], posData["amount"]);
                        OnWsEvent(new WsEventArgs(0, prompt, prompt.StringToByteArray()));

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of chipcardetected
                else if (strData.LastIndexOf("DiscoverNotAccepted") != -1)
                {
                    try
                    {
                        // The device reports the refusal itself here. The reply codes 1001 to 1004
                        // match those the InitialEMVData branch sends for the same first digits,
                        // and no transaction state changes.
                        string msg_declined = BuildDisplayMessageJson("Discover not Accepted");
                        OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                        StringBuilder CardOrReaderProblem = new StringBuilder();

                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"ResponseCode\":\"").Append("1004").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Message\":\"").Append("Discover not accepted, Please try an accepted card type.");
                        CardOrReaderProblem.Append("\"}");
                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        Thread.Sleep(2000);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of DiscoverNotAccepted
                else if (strData.LastIndexOf("VisaNotAccepted") != -1)
                {
                    try
                    {
                        // These are the same steps with ResponseCode 1001. This message text has
                        // no retry hint.
                        string msg_declined = BuildDisplayMessageJson("Visa Not Accepted");
                        OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                        StringBuilder CardOrReaderProblem = new StringBuilder();

                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"ResponseCode\":\"").Append("1001").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Message\":\"").Append("Visa Not Accepted");
                        CardOrReaderProblem.Append("\"}");
                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        Thread.Sleep(2000);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of VisaNotAccepted
                else if (strData.LastIndexOf("MasterNotAccepted") != -1)
                {
                    try
                    {
                        // These are the same steps with ResponseCode 1002.
                        string msg_declined = BuildDisplayMessageJson("MasterCard not Accepted");
                        OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                        StringBuilder CardOrReaderProblem = new StringBuilder();

                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"ResponseCode\":\"").Append("1002").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Message\":\"").Append("MasterCard not Accepted, Please try an accepted card type.");
                        CardOrReaderProblem.Append("\"}");
                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        Thread.Sleep(2000);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of MasterNotAccepted
                else if (strData.LastIndexOf("AmexNotAccepted") != -1)
                {
                    try
                    {
                        // These are the same steps with ResponseCode 1003.
                        string msg_declined = BuildDisplayMessageJson("Amex not Accepted");
                        OnWsEvent(new WsEventArgs(0, msg_declined, msg_declined.StringToByteArray()));

                        StringBuilder CardOrReaderProblem = new StringBuilder();

                        CardOrReaderProblem.Append("  ");
                        CardOrReaderProblem.Append("{");
                        CardOrReaderProblem.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"ResponseCode\":\"").Append("1003").Append('"').Append(',');
                        CardOrReaderProblem.Append("\"Message\":\"").Append("American Express not Accepted, Please try an accepted card type.");
                        CardOrReaderProblem.Append("\"}");
                        var buffer = CardOrReaderProblem.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        Thread.Sleep(2000);

                        String idleCommandResult = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, idleCommandResult, idleCommandResult.StringToByteArray()));

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of AmexNotAccepted

                #region Reversal
                else if (strData.LastIndexOf("ReversalRequest") != -1)
                {
                    try
                    {
                        // The reversal request is kept in jsonReversalRequest, and
                        // ReversalResponse reads its EMV tags.
                        StringBuilder reply = new StringBuilder();
                        jsonReversalRequest = strData;

                        //Respond with a message
                        reply.Append("  ");
                        reply.Append("{");
                        reply.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                        reply.Append("\"Message\":\"").Append("Reversal Processing...");
                        reply.Append("\"}");
                        var buffer = reply.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end if Reversal Request
                else if (strData.LastIndexOf("ReversalCompleted") != -1)
                {

                    try
                    {
                        StringBuilder reply = new StringBuilder();
                        // ReversalCompleted overwrites jsonReversalRequest with its own text, then
                        // clears the transaction after the reply.
                        jsonReversalRequest = strData;
                        //Respond with a message
                        reply.Append("  ");
                        reply.Append("{");
                        reply.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                        reply.Append("\"Message\":\"").Append("Reversal Completed");
                        reply.Append("\"}");
                        var buffer = reply.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }

                    TComplete = false;
                    ClearTransaction();
                    PosClientProxy.ClearTransaction();
                }//end if Reversal Completed
                else if (strData.LastIndexOf("ReversalFailed") != -1)
                {
                    try
                    {
                        StringBuilder reply = new StringBuilder();
                        // ReversalFailed also overwrites jsonReversalRequest and clears the
                        // transaction after the reply.
                        jsonReversalRequest = strData;
                        //Respond with a message
                        reply.Append("  ");
                        reply.Append("{");
                        reply.Append("\"Response\":\"").Append("TransactionSent").Append('"').Append(',');
                        reply.Append("\"Message\":\"").Append("Reversal Failed");
                        reply.Append("\"}");
                        var buffer = reply.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }

                    TComplete = false;
                    ClearTransaction();
                    PosClientProxy.ClearTransaction();
                }//end of ReversalFailed
                else if (strData.LastIndexOf("ReversalResponse") != -1)
                {
                    try
                    {
                        // This is the same unquoting of array values as in AuthResponse when the
                        // JSON is invalid.
                        if (!ValidateJSON(strData))
                        {
                            Log.Info("ReversalResponse>>> Not a valid Json>> ");
                            Log.Debug("ReversalResponse>>> Not a valid Json>> " + strData);
                            strData = strData.Replace("\"[", "[");
                            strData = strData.Replace("]\"", "]");
                            
                        }
                        else
                        {
                            Log.Info("ReversalResponse>>> Valid Json>> ");
                            Log.Debug("ReversalResponse>>> Valid Json>> " + strData);
                        }

                        StringBuilder AuthResponse = new StringBuilder();
                        JObject joResponse = JObject.Parse(strData);

                        string strRevStatus = "";

                        // CardResponseCode sets the Status sent to the POS: "E" gives "2", while
                        // "D" and every other value give "0". The host Status only chooses the
                        // reply shape, and a host "3" is sent as "3".
                        switch (joResponse["CardResponseCode"].ToString())
                        {
                            case "D":
                                strRevStatus = "0";
                                break;
                            case "E":
                                strRevStatus = "2";
                                break;
                            default:
                                strRevStatus = "0";
                                break;
                        }

                        // Host Status "0" sends only the mapped Status and ErrorText, which must
                        // be present.
                        if (joResponse["Status"].ToString() == "0")
                        {
                            AuthResponse.Append("  ");
                            AuthResponse.Append("{");
                            AuthResponse.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse.Append("\"Status\":\"").Append(strRevStatus).Append('"').Append(',');
                            AuthResponse.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString());
                            AuthResponse.Append("\"}");
                        }
                        else if (joResponse["Status"].ToString() == "1")
                        {
                            // Host Status "1" is reported with AuthResponseText DECLINED.
                            // OriginalAuthAmount is required, and the EMV fields come from
                            // jsonReversalRequest when it is set.
                            AuthResponse.Append("  ");
                            AuthResponse.Append("{");
                            AuthResponse.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse.Append("\"Status\":\"").Append(strRevStatus).Append('"').Append(',');
                            AuthResponse.Append("\"AuthResponseText\":\"").Append("DECLINED").Append('"').Append(',');

                            if (joResponse.Property("MaskedPan") != null)
                            {
                                string MaskedPan = "************" + joResponse["MaskedPan"].ToString().Substring(joResponse["MaskedPan"].ToString().Length - 4);
                                AuthResponse.Append("\"MaskedPan\":\"").Append(MaskedPan).Append('"').Append(',');

                            }

                            AuthResponse.Append("\"OriginalAuthAmount\":\"").Append(joResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');

                            if (joResponse.Property("PartialAuth") != null)
                            {
                                AuthResponse.Append("\"PartialAuth\":\"").Append(joResponse["PartialAuth"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AuthAmount") != null)
                            {
                                AuthResponse.Append("\"AuthAmount\":\"").Append(joResponse["AuthAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("RemainingAmount") != null)
                            {
                                AuthResponse.Append("\"RemainingAmount\":\"").Append(joResponse["RemainingAmount"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("AmountOutstanding") != null)
                            {
                                AuthResponse.Append("\"AmountOutstanding\":\"").Append(joResponse["AmountOutstanding"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("TransId") != null)
                            {
                                AuthResponse.Append("\"TransId\":\"").Append(joResponse["TransId"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("Stin") != null)
                            {
                                strStin = joResponse["Stin"].ToString();
                            }

                            if (!String.IsNullOrEmpty(jsonReversalRequest))
                            {
                                // Tags are read as in the AuthResponse approval, with tag 8E
                                // added.
                                JObject joRequest = JObject.Parse(jsonReversalRequest);

                                string tag = "";
                                string tag9F12 = "";
                                string tag4F = "";
                                string tag95 = "";
                                string tag9F10 = "";
                                string tag9B = "";
                                string tag8A = "";
                                string tag50 = "";
                                string tag9F06 = "";
                                string tag9F26 = "";
                                string tag8E = "";

                                for (int i = 0; i < joRequest["emvTags"]["emvtags"].Count(); i++)
                                {
                                    tag = joRequest["emvTags"]["emvtags"][i]["tag"].ToString();
                                    switch (tag)
                                    {
                                        case "9F12":
                                            tag9F12 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "50":
                                            tag50 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "4F":
                                            tag4F = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "95":
                                            tag95 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F10":
                                            tag9F10 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9B":
                                            tag9B = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "8A":
                                            tag8A = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F26":
                                            tag9F26 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        case "9F06":
                                            tag9F06 = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            break;
                                        // Tag 8E also replaces strCVM, the value the
                                        // SettleResponse reply reports when the settlement has no
                                        // 9F34.
                                        case "8E":
                                            tag8E = joRequest["emvTags"]["emvtags"][i]["value"].ToString();
                                            strCVM = tag8E;
                                            break;
                                    }
                                }

                                // Determine the entry method to ensure 05 is changed to Chip Read not Swiped
                                string strEntryMethod = "";
                                // Only entry codes "3" and "1" produce text, and other codes leave
                                // CardEntryMethod empty.
                                switch (strPosEntryCode)
                                {
                                    case "3":
                                        strEntryMethod = "Chip Read";
                                        break;
                                    case "1":
                                        strEntryMethod = "Swiped";
                                        break;
                                }

                                AuthResponse.Append("\"ApplicationName\":\"").Append(tag9F12).Append('"').Append(',');
                                AuthResponse.Append("\"CardBrand\":\"").Append(tag50).Append('"').Append(',');
                                AuthResponse.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                                AuthResponse.Append("\"AIDCard\":\"").Append(tag4F).Append('"').Append(',');
                                AuthResponse.Append("\"TVR\":\"").Append(tag95).Append('"').Append(',');
                                AuthResponse.Append("\"IAD\":\"").Append(tag9F10).Append('"').Append(',');
                                AuthResponse.Append("\"TSI\":\"").Append(tag9B).Append('"').Append(',');
                                AuthResponse.Append("\"ARC\":\"").Append(tag8A).Append('"').Append(',');
                                AuthResponse.Append("\"TC\":\"").Append(tag9F26).Append('"').Append(',');
                                AuthResponse.Append("\"AIDTerminal\":\"").Append(tag9F06).Append('"').Append(',');

                                if (joResponse.Property("Stin") != null)
                                {
                                    AuthResponse.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                                }

                                if (joResponse.Property("Token") != null)
                                {
                                    AuthResponse.Append("\"Token\":\"").Append(joResponse["Token"].ToString()).Append('"').Append(',');
                                }

                                if (joResponse.Property("AdditionalData") != null)
                                {
                                    AuthResponse.Append("\"AdditionalData\":").Append(joResponse["AdditionalData"].ToString());
                                    AuthResponse.Append("}");
                                }
                                else
                                {
                                    AuthResponse.Append("\"AdditionalData\":\"").Append("");
                                    AuthResponse.Append("\"}");
                                }
                            }
                        }

                        else if (joResponse["Status"].ToString() == "2")
                        {
                            // Status "2" closes with ErrorText, which is written empty when the
                            // key is missing.
                            AuthResponse.Append("  ");
                            AuthResponse.Append("{");
                            AuthResponse.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse.Append("\"Status\":\"").Append(strRevStatus).Append('"').Append(',');
                            AuthResponse.Append("\"AuthResponseText\":\"").Append("DECLINED").Append('"').Append(',');

                            if (joResponse.Property("Stin") != null)
                            {
                                AuthResponse.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            }

                            if (joResponse.Property("ErrorText") != null)
                            {
                                AuthResponse.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString()).Append('"');
                                AuthResponse.Append("}");
                            }
                            else
                            {
                                AuthResponse.Append("\"ErrorText\":\"").Append("");
                                AuthResponse.Append("\"}");
                            }
                        }
                        else if (joResponse["Status"].ToString() == "3")
                        {
                            // Status "3" requires both Stin and ErrorText. If either is missing,
                            // it throws into the catch and nothing is sent.
                            AuthResponse.Append("  ");
                            AuthResponse.Append("{");
                            AuthResponse.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse.Append("\"Status\":\"").Append("3").Append('"').Append(',');
                            AuthResponse.Append("\"AuthResponseText\":\"").Append("DECLINED").Append('"').Append(',');
                            AuthResponse.Append("\"STIN\":\"").Append(joResponse["Stin"].ToString()).Append('"').Append(',');
                            AuthResponse.Append("\"ErrorText\":\"").Append(joResponse["ErrorText"].ToString());
                            AuthResponse.Append("\"}");
                        }

                        // Any other host Status leaves the builder empty, and empty text is sent.
                        var buffer = AuthResponse.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of ReversalResponse
                #endregion Reversal

                #region TerminalStatus
                else if (strData.LastIndexOf("Online") != -1)
                {
                    try
                    {
                        // The status message is saved in strDeviceInfo after the quote insertion,
                        // and that saved text is what the receipt paths parse for TERM.
                        strDeviceInfo = strData;
                        strDeviceInfo = strDeviceInfo.Insert(3, "\"");  //fix strData to insert double quote after "SN:
                        
                        // Parsing happens after the field is saved, so even text that fails to
                        // parse replaces the stored device info.
                        JObject joStatus = JObject.Parse(strDeviceInfo);

                        //Send Data Back to POS
                        if(strRequestType == "GetStatus")
                        {
                            StringBuilder Terminal_info = new StringBuilder();
                            Terminal_info.Append("  ");
                            Terminal_info.Append("{");
                            Terminal_info.Append("\"Response\":\"").Append("TerminalStatus").Append('"').Append(',');
                            Terminal_info.Append("\"Message\":\"").Append("Received Terminal Status").Append('"').Append(',');
                            Terminal_info.Append("\"Online\":\"").Append(joStatus["Online"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"terminalType\":\"").Append(joStatus["TERM"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"serialNumber\":\"").Append(joStatus["SN"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"SM_VER\":\"").Append(joStatus["SM_VER"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"OS_VER\":\"").Append(joStatus["OS_VER"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"APP_VER\":\"").Append(joStatus["APP_VER"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"SDK_Version\":\"").Append(joStatus["SDK_Version"].ToString());
                            Terminal_info.Append("\"}");
                            var buffer = Terminal_info.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            strRequestType = "";
                        }
                        else if (joStatus["Online"].ToString() == "false")
                        {
                            // The offline reply keeps the full field list with empty values, so
                            // the POS always sees the same keys.
                            StringBuilder Terminal_info = new StringBuilder();
                            Terminal_info.Append("  ");
                            Terminal_info.Append("{");
                            Terminal_info.Append("\"Response\":\"").Append("TerminalStatus").Append('"').Append(',');
                            Terminal_info.Append("\"Message\":\"").Append("Received Terminal Status").Append('"').Append(',');
                            Terminal_info.Append("\"Online\":\"").Append(joStatus["Status"].ToString()).Append('"').Append(',');
                            Terminal_info.Append("\"terminalType\":\"").Append("").Append('"').Append(',');
                            Terminal_info.Append("\"serialNumber\":\"").Append("").Append('"').Append(',');
                            Terminal_info.Append("\"SM_VER\":\"").Append("").Append('"').Append(',');
                            Terminal_info.Append("\"OS_VER\":\"").Append("").Append('"').Append(',');
                            Terminal_info.Append("\"APP_VER\":\"").Append("").Append('"').Append(',');
                            Terminal_info.Append("\"SDK_Version\":\"").Append("");
                            Terminal_info.Append("\"}");
                            var buffer = Terminal_info.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            strRequestType = "";
                        }

                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of Online
            
                #endregion TerminalStatus

                #region Card Blocked
                else if (strData.LastIndexOf("CardBlocked") != -1)
                {
                    try
                    {
                        // A blocked chip sends two replies: a CardRead notice, then a Status "2"
                        // AuthorizationResponse. The transaction is not cleared here.
                        StringBuilder Blocked = new StringBuilder();
                        Blocked.Append("  ");
                        Blocked.Append("{");
                        Blocked.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        Blocked.Append("\"Message\":\"").Append("DECLINED: Chip Card Blocked");
                        Blocked.Append("\"}");
                        var buffer = Blocked.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        // The second reply gives the POS a decline result in the same shape as
                        // other authorizations.
                        StringBuilder AuthResponse = new StringBuilder();

                        AuthResponse.Append("  ");
                        AuthResponse.Append("{");
                        AuthResponse.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                        AuthResponse.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                        AuthResponse.Append("\"AuthResponseText\":\"").Append("Card Blocked - Transaction  is Cancelled");
                        AuthResponse.Append("\"}");
                        buffer = AuthResponse.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                }//end of chip blocked

                else if (strData.LastIndexOf("BlockedCardFallback") != -1)
                {
                    // A swipe after a blocked chip is authorized at once, without waiting for OK,
                    // using the fallback request with "1". This branch has no try block, so a bad
                    // message or a missing host key throws out of the method.
                    string MSDData = strData;

                    string strEntryMethod = "";

                    // Entry text covers codes "3" and "1" only.
                    switch (strPosEntryCode)
                    {
                        case "3":
                            strEntryMethod = "Chip Read";
                            break;
                        case "1":
                            strEntryMethod = "Swiped";
                            break;
                    }

                    JObject joCardData = JObject.Parse(strData);
                    String pinVerified = "";
                    String signature = "";

                    //Process PIN and SIGNATURE
                    string cardVerification = joCardData["cardVerification"].ToString();
                    Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                    // This is the same cardVerification mapping as elsewhere: "1" or "3" mean PIN,
                    // "2" or "4" mean signature.
                    if (cardVerification == "1" || cardVerification == "3")
                    {
                        pinVerified = "Pin Verified";
                    }

                    if (cardVerification == "2" || cardVerification == "4")
                    {
                        signature = "Signature";
                    }

                    //Process  FallbackAuthRequest to Remote
                    string AuthRequest = BuildFallbackTransactionJson(MSDData, "1");

                    //Convert the JSON string to a Dictionary object  
                    Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthRequest);
                    //Instantiate dictionary  
                    Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                    // The fallback request follows the same dictionary round trip as the OK path.
                    String jsonReqRemote = Utils.CreateFallbackAuthReqJson(3, remoteRQ);

                    //For TxnControl
                    while (TFlagActive) { };
                    // This uses the same TFlagActive spin, set and release as the OK path.
                    TFlagActive = true;
                    Log.Info("BlocledCardAuthRequest:send to remote");
                    Dictionary<string, string> remoteResponse = RemoteClient.SendRequest(jsonReqRemote);
                    //For TxnControl
                    TFlagActive = false;
                    Log.Info("BlockedcardAuthRequest: received response from  remote");

                    StringBuilder AuthResponse_0_1 = new StringBuilder();

                    // No answer sends only a CardRead notice. No display, receipt or clear step
                    // follows.
                    if (remoteResponse == null)
                    {
                        AuthResponse_0_1.Append("  ");
                        AuthResponse_0_1.Append("{");
                        AuthResponse_0_1.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                        AuthResponse_0_1.Append("\"Message\":\"").Append("No Auth Response Received");
                        AuthResponse_0_1.Append("\"}");
                        var buffer = AuthResponse_0_1.ToString().EncodeMessageToSend();
                        sendMessage(buffer);
                    }
                    else
                    {
                        // Every case reads its fields without ContainsKey and updates strStin. No
                        // display accompanies a decline, and no receipt or clear step follows.
                        if (remoteResponse["Status"].ToString() == "0")
                        {
                            AuthResponse_0_1.Append("  ");
                            AuthResponse_0_1.Append("{");
                            AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"Status\":\"").Append("0").Append('"').Append(',');
                            // Auth_Response loses its first three characters, as on the OK path.
                            AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Declined:" + remoteResponse["Auth_Response"].ToString().Substring(3)).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(remoteResponse["MaskedPan"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString());
                            strStin = remoteResponse["Stin"].ToString();
                            AuthResponse_0_1.Append("\"}");
                        }
                        else if (remoteResponse["Status"].ToString() == "1")
                        {
                            String msg_approved = BuildDisplayMessageJson("Approved");
                            OnWsEvent(new WsEventArgs(0, msg_approved, msg_approved.StringToByteArray()));

                            AuthResponse_0_1.Append("  ");
                            AuthResponse_0_1.Append("{");
                            AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"Status\":\"").Append("1").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"ApprovalCode\":\"").Append(remoteResponse["ApprovalCode"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Approved").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"PinVerified\":\"").Append(pinVerified).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"Signature\":\"").Append(signature).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(remoteResponse["MaskedPan"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString());
                            strStin = remoteResponse["Stin"].ToString();
                            AuthResponse_0_1.Append("\"}");
                        }
                        else if (remoteResponse["Status"].ToString() == "2")
                        {
                            AuthResponse_0_1.Append("  ");
                            AuthResponse_0_1.Append("{");
                            AuthResponse_0_1.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"Status\":\"").Append("2").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');
                            AuthResponse_0_1.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"MaskedPan\":\"").Append(remoteResponse["MaskedPan"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"OriginalAuthAmount\":\"").Append(remoteResponse["OriginalAuthAmount"].ToString()).Append('"').Append(',');
                            AuthResponse_0_1.Append("\"TransId\":\"").Append(remoteResponse["TransId"].ToString()).Append('"').Append(',');
                            strStin = remoteResponse["Stin"].ToString();
                            AuthResponse_0_1.Append("\"ErrorText\":\"").Append(remoteResponse["ErrorText"].ToString());
                            AuthResponse_0_1.Append("\"}");
                        }

                        var buffer_1 = AuthResponse_0_1.ToString().EncodeMessageToSend();
                        sendMessage(buffer_1);

                        // insertCount is reset only when the host answered.
                        insertCount = 0;  //reset
                    }

                }//end of BlockedCardFallback
                #endregion

                else if (strData.LastIndexOf("sigpoints") != -1)
                {
                    try
                    {
                        // Trim and Substring(2, Length - 4) drop two characters from each end, so
                        // [{"a":1}] becomes "a":1. That text is then placed in a new object after
                        // its Response field.
                        String confirmStr = strData.Trim();
                        confirmStr = confirmStr.Substring(2, confirmStr.Length - 4);

                        StringBuilder reply = new StringBuilder();
                        reply.Append("{");
                        reply.Append("\"Response\":\"").Append("SignatureData").Append('"').Append(',');
                        reply.Append("\"Message\":\"").Append("Signature Data received");
                        reply.Append("\"}");
                        var buffer = reply.ToString().EncodeMessageToSend();
                        // The POS first gets a SignatureData notice, then the points themselves.
                        sendMessage(buffer);

                        Log.Info("sigpoints received>>> Valid Json>> ");
                        Log.Debug("SDK RESPONSE>>>>>" + reply.ToString());
                        
                        reply.Clear();

                        reply.Append("{");
                        reply.Append("\"Response\":\"").Append("SignaturePoints").Append('"').Append(',');
                        reply.Append(confirmStr);
                        buffer = reply.ToString().EncodeMessageToSend();
                        sendMessage(buffer);

                        // The receipt sent to the host is a JSON array text: the signature-points
                        // object, then receiptData, the approval reply saved earlier.
                        String tmpBuff = "[" + reply.ToString() + "," + receiptData + "]";

                        String jsonAdditionalData = BuildReceiptTransactionJson();
                        //Convert the JSON string to a Dictionary object  
                        Dictionary<string, string> devWSRQ = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonAdditionalData);
                        //Instantiate dictionary  
                        Dictionary<String, String> remoteRQ = new Dictionary<string, string>(devWSRQ);

                        // The receipt is keyed by strStin, the Stin of the approval.
                        String jsonReqRemote = Utils.CreateReceiptReqJson(3, remoteRQ, strStin, tmpBuff);

                        //For TxnControl
                        while (TFlagActive) { };
                        // This uses the same TFlagActive spin, set and release as the other host
                        // calls.
                        TFlagActive = true;

                        Log.Info("SigPoints: Send to remote");
                        Dictionary<string, string> signatureResponse = RemoteClient.SendRequest(jsonReqRemote);
                        //For TxnControl
                        TFlagActive = false;

                        Log.Info("SigPoints: received response from  remote");
        
                        reply.Clear();

                        // With no answer, the request is saved as UnSentReceipt- plus strStin.
                        if (signatureResponse == null)
                        {
                            reply.Append("  ");
                            reply.Append("{");
                            reply.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                            reply.Append("\"Message\":\"").Append("No Receipt Response Received");
                            reply.Append("\"}");
                            buffer = reply.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            Log.Info("SigPoints Receipt response not received, place Receipt data into UnSentFile folder");
                            UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{strStin}", jsonReqRemote);
                        }
                        else
                        {
                            // Status "1" is success. Any other status with a non-empty Stin saves
                            // the request under that Stin.
                            if (signatureResponse["Status"].ToString() == "1")
                            {
                                reply.Append("  ");
                                reply.Append("{");
                                reply.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                reply.Append("\"Message\":\"").Append("Receipt DataSent Successfully");
                                reply.Append("\"}");
                            }
                            else if (signatureResponse["Status"].ToString() != "1" && signatureResponse["Stin"].ToString() != "")
                            {
                                reply.Append("  ");
                                reply.Append("{");
                                reply.Append("\"Response\":\"").Append("CardRead").Append('"').Append(',');
                                reply.Append("\"Message\":\"").Append("Receipt Data could not be sent");
                                reply.Append("\"}");

                                Log.Info(" sigpoints Receipt response Status not 1, place Receipt data into UnSentFile folder");

                                UnsentFilesManager.CreateUnsentFile($"UnSentReceipt-{signatureResponse["Stin"]}", jsonReqRemote);
                            }
                            //Response to POS for APPROVED
                            buffer = reply.ToString().EncodeMessageToSend();
                            sendMessage(buffer);

                            insertCount = 0; //reset chip insert count
                        }

                        // The device goes idle. After the catch, the transaction is always cleared
                        // and RemoteClient.TCFlag is lowered.
                        String state = BuildDisplayIdleJson();
                        OnWsEvent(new WsEventArgs(0, state, state.StringToByteArray()));
                    }
                    catch (Exception err)
                    {
                        Log.Error(" Exception: " + err.Message);
                    }
                    Console.WriteLine("exiting SigPoints- TFlagActive=" + TFlagActive.ToString());

                    //For TxnControl
                    TComplete = false;
                    // These clear steps run even when the signature work threw.
                    RemoteClient.TCFlag = false;
                    ClearTransaction();
                    PosClientProxy.ClearTransaction();
                }//end of signature points
                else if (strData.LastIndexOf("TransactionDeclined") != -1)
                {
                    // A decline is reported here only if no AuthResponse was saved in
                    // jsonAuthResponse. When one was, this message sends nothing.
                    if (jsonAuthResponse == "")
                    {
                        try
                        {
                            JObject joRequest = JObject.Parse(strData);

                            string pinVerified = "";
                            string signature = "";
                            string strEntryMethod = "";

                            // Only entry codes "3" and "1" get text.
                            switch (strPosEntryCode)
                            {
                                case "3":
                                    strEntryMethod = "Chip Read";
                                    break;
                                case "1":
                                    strEntryMethod = "Swiped";
                                    break;
                            }

                            // Get the card verification value from the JSON request
                            var cardVerification = joRequest["cardVerification"].ToString();
                            Log.Info("DM RESPONSE>>> CardVerification>> " + cardVerification);

                            if (cardVerification == "1" || cardVerification == "3")
                            {
                                pinVerified = "Pin Verified";
                            }

                            if (cardVerification == "2" || cardVerification == "4")
                            {
                                signature = "Signature";
                            }

                            string tag57 = "";
                            string tag50 = "";
                            string temp_stars = "";

                            // Tag 57 gives the last four PAN digits, the four characters before
                            // its D separator, for the masked PAN.
                            for (int i = 0; i < joRequest["tagsList"].Count(); i++)
                            {
                                switch (joRequest["tagsList"][i]["tag"].ToString())
                                {
                                    case "57":
                                        tag57 = joRequest["tagsList"][i]["value"].ToString();
                                        int separatorIndex = tag57.IndexOf("D");
                                        tag57 = tag57.Substring(separatorIndex - 4, 4);
                                        break;

                                    case "50":
                                        tag50 = joRequest["tagsList"][i]["value"].ToString();  //cardbrand
                                        break;
                                }
                            }

                            // The reply is a Status "3" decline with the stored brand, entry text
                            // and masked PAN.
                            StringBuilder Responses = new StringBuilder();
                            Responses.Append("  ");
                            Responses.Append("{");
                            Responses.Append("\"Response\":\"").Append("AuthorizationResponse").Append('"').Append(',');
                            Responses.Append("\"Status\":\"").Append("3").Append('"').Append(',');
                            Responses.Append("\"CardBrand\":\"").Append(strCardBrand).Append('"').Append(',');
                            Responses.Append("\"AuthResponseText\":\"").Append("Declined").Append('"').Append(',');
                            Responses.Append("\"CardEntryMethod\":\"").Append(strEntryMethod).Append('"').Append(',');

                            temp_stars = "************" + tag57;
                            Responses.Append("\"MaskedPan\":\"").Append(temp_stars).Append('"').Append(',');
                            Responses.Append("\"CardBrand\":\"").Append(strCardBrand);
                            Responses.Append("\"}");

                            //Send Auth Response to POS
                            var buffer = Responses.ToString().EncodeMessageToSend();
                            // The decline is sent without clearing the transaction.
                            sendMessage(buffer);


                        }
                        catch (Exception err)
                        {
                            Log.Error(" Exception: " + err.Message);
                        }
                    }
                }//end of TransactionDeclined
            
            }
        }
    }
}
