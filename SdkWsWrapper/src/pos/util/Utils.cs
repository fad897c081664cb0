/*
 * Builds the JSON request strings sent over the web socket for card transactions: fallback and EMV
 * authorizations, EMV reversals, settlements, voids, forces, returns, receipts, certificate info
 * and keyed-in authorizations. Each builder reads string values from a key/value dictionary, fills
 * the Header, MerchantData, DeviceInfo and TransactionData contracts plus an EMVTags list, and
 * turns the assembled Transaction into text with DataContractJsonSerializer. Several builders also
 * read static state on PosSdkWebSocketServer (entry code, manual-mode flag, additional data, auth
 * code, tip and level 3 items), so that state must be set before they run. The EMV builders first
 * merge device event data and, for reversal and settlement, a prior authorization response into
 * the dictionary before reading it.
 */
using RENBEREN.Device;
using static RENBEREN.Device.Data.DeviceDataContracts;
using RENBEREN.Device.Events;
using SdkWsWrapper.Helpers;
using SdkWsWrapper.pos.data;
using SdkWsWrapper.pos.ws;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using TransactionDataContracts = SdkWsWrapper.pos.data.TransactionDataContracts;

namespace SdkWsWrapper.pos.util
{
    /// <summary>
    /// This class builds the json requests for the webSocket
    /// using the data from the front-end.
    /// </summary>
    public abstract class Utils
    {
        /*****
           * function:    CreateFallbackAuthReqJson
           * description: Function to create the Fallback Auth request in json format
           *              while swiping the card
           * Request type:REQUESTTYPE AUTH 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> requestData,
           * return: string
       *****/
        public static string CreateFallbackAuthReqJson(int requestType, Dictionary<string, string> requestData)
        {
            // Every lookup here follows one rule: a key missing from requestData yields a fixed
            // fallback, mostly an empty string, while a present key is copied as is, even when its
            // value is empty. This builder only reads requestData and never changes it.
            // requestData must not be null, since the first ContainsKey call would then throw
            // NullReferenceException. Dictionary keys are matched case-sensitively, so "MID" does
            // not fill mid.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            header.transactionType = requestData.ContainsKey("transactionType") ? requestData["transactionType"] : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            // routing reuses merchantDBA when the request has it, so one value lands both here and
            // in merchantData.merchantDBA. Without that key routing falls back to a fixed literal
            // while merchantData.merchantDBA is sent empty, so the two fields then differ.
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            // Merchant identifiers are copied straight from the request with empty fallbacks;
            // nothing here checks their format or length, so whatever text the front end sent is
            // passed through.
            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            // Device identity fields come only from the request in this builder; unlike the EMV
            // builders, no device event is merged in, so a missing terminalType or serialNumber is
            // simply sent empty.
            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            // posEntryMode is the fixed "3" in this builder whatever the request holds.
            deviceInfo.posEntryMode = "3";
            // The entry code comes from server-wide static state, not the request. An empty value
            // falls back to "1" here, while the EMV, void, return, receipt and refund builders
            // below fall back to "3". A null value does not equal "" and is passed on as null.
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "1";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            // TransactionData mixes three kinds of field: identifiers copied as text, money fields
            // parsed and reformatted, and flag-like fields that default to "0" rather than empty
            // when the key is absent.
            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            // cardVerification defaults to "0", like taxFlag, fallback and purchaseCard below;
            // these flag-like fields are sent as "0" when the request lacks them, never as an
            // empty string.
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? requestData["reversalType"] : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? requestData["nmiCode"] : "";
            transactionData.stin = requestData.ContainsKey("stin") ? requestData["stin"] : "";
            // Money fields are parsed with double.Parse in the current culture and rewritten with
            // the custom format "000000000.00": nine zero-padded integer digits and exactly two
            // decimals. For example "12.5" becomes "000000012.50" and "7" becomes "000000007.00".
            // A present but empty value is sent empty, and a non-numeric value makes double.Parse
            // throw FormatException, which ends the method with no JSON built.
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            // cat_indicator and saf_indicator are filled only by this builder and
            // CreateEMVAuthRequestJson, each defaulting to "0"; the reversal, settlement, void,
            // force, return, receipt, cert and keyed-in builders leave them unset.
            transactionData.cat_indicator = requestData.ContainsKey("cat_indicator") ? requestData["cat_indicator"] : "0";
            transactionData.saf_indicator = requestData.ContainsKey("saf_indicator") ? requestData["saf_indicator"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            // The fallback flag is read from the request like any other field; this builder does
            // not force it on, so a request without a "fallback" key is sent with "0".
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            // trackData, KSN, pin and pinKSN are taken from the request here, because this builder
            // receives no device event to supply them.
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            // additionalData is not read from the request: the server's strPosAdditionalData text
            // is encoded to UTF-8 bytes and then Base64. For example "AB" gives bytes 0x41 0x42
            // and then "QUI=". If that static is null, Encoding.UTF8.GetBytes throws
            // ArgumentNullException.
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // A fallback request carries no EMV tags, so the tag list is left null rather than set
            // to an empty list.
            EMVTags emvTags = new EMVTags { tag = null };

            // The four parts are attached to one Transaction object; the order of these
            // assignments does not matter because nothing reads the object until it is serialized.
            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            // Level 3 line items are attached only when the server holds a non-empty list;
            // otherwise level_3 is left unset. TransactionDataHelper converts the server's web
            // socket items into the contract item type.
            if (PosSdkWebSocketServer.Level3items != null && PosSdkWebSocketServer.Level3items.Count > 0)
                transaction.level_3 = new Level3 { items = TransactionDataHelper.WebSocketLevel3ItemsToDataContractLevel3Items(PosSdkWebSocketServer.Level3items) };
            // Serialization goes through SerializeTransactionData, the same path used by the void,
            // force, return, receipt, cert and keyed-in builders.
            return SerializeTransactionData(transaction);
        }//-- End of function CreateFallbackAuthReqJson -----------------

        /*****
           * function:    CreateEMVReversalRequestJson
           * description: Function to create the EMVReversal request in json format
           *				while swiping the card
           * Request type: REQUESTTYPE EMVVOIDAUTH 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> requestData,
           * return: string
       *****/

        public static string CreateEMVReversalRequestJson(int requestType, Dictionary<string, string> _transReqData, DeviceEventArgs sdkEventArgs, Dictionary<string, string> _authRespData, string reversalReason, string nmiCode)
        {

            // The request is copied into a new dictionary, so the many edits below never reach the
            // caller's _transReqData. The copy uses the default case-sensitive comparer, so "Stin"
            // from the response and "stin" in the request are separate keys and the code maps one
            // onto the other explicitly.
            Dictionary<string, string> requestData = new Dictionary<string, string>(_transReqData);
            // A non-null _authRespData carries the prior authorization's answer; its Stin and
            // TransId replace the request's stin and transId, so the reversal is sent with the
            // identifiers returned for that authorization.
            if (_authRespData != null)
            {
                // The Stin copy is an add-or-replace: the existing key is overwritten, a missing
                // one is added, so stin ends up holding the response value either way.
                if (_authRespData.ContainsKey("Stin"))
                {
                    if (requestData.ContainsKey("stin"))
                    {
                        requestData["stin"] = _authRespData["Stin"];
                    }
                    else
                    {
                        requestData.Add("stin", _authRespData["Stin"]);
                    }

                }

                // Auth_Response and AvsResponse are added with Add, which throws ArgumentException
                // if the copied request already holds that key, so the request passed in must not
                // contain them when the response supplies them.
                if (_authRespData.ContainsKey("Auth_Response"))
                {
                    requestData.Add("Auth_Response", _authRespData["Auth_Response"]);
                }

                if (_authRespData.ContainsKey("AvsResponse"))
                {
                    requestData.Add("AvsResponse", _authRespData["AvsResponse"]);
                }

                // TransId follows the same add-or-replace pattern as Stin; if the response has no
                // TransId the request's own transId, or an empty string, is sent.
                if (_authRespData.ContainsKey("TransId"))
                {
                    if (requestData.ContainsKey("transId"))
                    {
                        requestData["transId"] = _authRespData["TransId"];
                    }
                    else
                    {
                        requestData.Add("transId", _authRespData["TransId"]);

                    }
                }
            }
            else
            {
                // With no auth response, stin, Auth_Response and transId are forced blank, so no
                // stale identifiers from the request reach the reversal.
                if (requestData.ContainsKey("stin"))
                {
                    requestData["stin"] = "";
                }
                else
                {
                    requestData.Add("stin", "");
                }
                if (requestData.ContainsKey("Auth_Response"))
                {
                    requestData["Auth_Response"] = "";
                }
                else
                {
                    requestData.Add("Auth_Response", "");
                }
                if (requestData.ContainsKey("transId"))
                {
                    requestData["transId"] = "";
                }
                else
                {
                    requestData.Add("transId", "");
                }

            }
            // reversalType is set to "1" before the switch below, so the key always exists when
            // the switch runs and each case writes its own code rather than an empty string.
            if (requestData.ContainsKey("reversalType"))
            {
                requestData["reversalType"] = "1";
            }
            else
            {
                requestData.Add("reversalType", "1");
            }

            // For pin the device event wins: any value copied from the request is removed and the
            // event's value added. Remove on a missing key just returns false, so the Add after it
            // cannot collide.
            if (sdkEventArgs.Data.ContainsKey("pin"))
            {
                requestData.Remove("pin");
                requestData.Add("pin", sdkEventArgs.Data["pin"]);
            }

            // pinKSN follows the same rule as pin: the event's value always replaces the
            // request's, so the PIN and its key serial number stay paired from one source.
            if (sdkEventArgs.Data.ContainsKey("pinKSN"))
            {
                requestData.Remove("pinKSN");
                requestData.Add("pinKSN", sdkEventArgs.Data["pinKSN"]);
            }

            // For KSN and the device identity fields that follow, the request wins: the event's
            // value is used only when the request lacks the key, so a value the front end sent is
            // kept.
            if (sdkEventArgs.Data.ContainsKey("KSN") && !requestData.ContainsKey("KSN"))
            {
                requestData.Remove("KSN");
                requestData.Add("KSN", sdkEventArgs.Data["KSN"]);
            }

            if (sdkEventArgs.Data.ContainsKey("trackData") && !requestData.ContainsKey("trackData"))
            {
                requestData.Remove("trackData");
                requestData.Add("trackData", sdkEventArgs.Data["trackData"]);
            }

            if (sdkEventArgs.Data.ContainsKey("posAppName") && !requestData.ContainsKey("posAppName"))
            {
                requestData.Remove("posAppName");
                requestData.Add("posAppName", sdkEventArgs.Data["posAppName"]);
            }

            if (sdkEventArgs.Data.ContainsKey("posAppVersion") && !requestData.ContainsKey("posAppVersion"))
            {
                requestData.Remove("posAppVersion");
                requestData.Add("posAppVersion", sdkEventArgs.Data["posAppVersion"]);
            }

            if (sdkEventArgs.Data.ContainsKey("terminalAppName") && !requestData.ContainsKey("terminalAppName"))
            {
                requestData.Remove("terminalAppName");
                requestData.Add("terminalAppName", sdkEventArgs.Data["terminalAppName"]);
            }

            if (sdkEventArgs.Data.ContainsKey("terminalAppVersion") && !requestData.ContainsKey("terminalAppVersion"))
            {
                requestData.Remove("terminalAppVersion");
                requestData.Add("terminalAppVersion", sdkEventArgs.Data["terminalAppVersion"]);
            }

            if (sdkEventArgs.Data.ContainsKey("emvReader") && !requestData.ContainsKey("emvReader"))
            {
                requestData.Remove("emvReader");
                requestData.Add("emvReader", sdkEventArgs.Data["emvReader"]);
            }

            if (sdkEventArgs.Data.ContainsKey("serialNumber") && !requestData.ContainsKey("serialNumber"))
            {
                requestData.Remove("serialNumber");
                requestData.Add("serialNumber", sdkEventArgs.Data["serialNumber"]);
            }

            if (sdkEventArgs.Data.ContainsKey("terminalType") && !requestData.ContainsKey("terminalType"))
            {
                requestData.Remove("terminalType");
                requestData.Add("terminalType", sdkEventArgs.Data["terminalType"]);
            }

            // cardVerification from the event always overrides the request's value, whether or not
            // the request already had one.
            if (sdkEventArgs.Data.ContainsKey("cardVerification"))
            {
                if (requestData.ContainsKey("cardVerification"))
                {
                    requestData.Remove("cardVerification");
                    requestData["cardVerification"] = sdkEventArgs.Data["cardVerification"];
                }
                else
                {
                    requestData.Remove("cardVerification");
                    requestData.Add("cardVerification", sdkEventArgs.Data["cardVerification"]);
                }

            }

            // The device event must carry a "tagsList" entry holding a JSON array of EMV tags;
            // without it the indexer throws KeyNotFoundException. These tags become the reversal's
            // EMV tag list.
            List<EMVTag> emvTagsList = DeserializeEmvTagsList(sdkEventArgs.Data["tagsList"]);

            // From here on the header and body are built from the merged dictionary, so every
            // value chosen above from the response, the event or the request is what gets sent.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";

            // The type of the transaction being reversed picks the reversal code, and the header
            // type becomes "Void". Matching is case-sensitive: "SALE" gives "1", "AUTH" "2",
            // "Force" "3", "Refund" "4", "Debit" "5", and any other text, such as "sale", takes
            // the default "1". For example "AUTH" is sent as header type "Void" with reversalType
            // "2". Without a transactionType key the switch is skipped and the header type is sent
            // empty.
            if (requestData.ContainsKey("transactionType"))
            {
                switch (requestData["transactionType"])
                {
                    case "SALE":
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "1" : "";
                        requestData["transactionType"] = "Void";
                        break;
                    case "AUTH":
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "2" : "";
                        requestData["transactionType"] = "Void";
                        break;
                    case "Force":
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "3" : "";
                        requestData["transactionType"] = "Void";
                        break;
                    case "Refund":
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "4" : "";
                        requestData["transactionType"] = "Void";
                        break;
                    case "Debit":
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "5" : "";
                        requestData["transactionType"] = "Void";
                        break;
                    default:
                        requestData["reversalType"] = requestData.ContainsKey("reversalType") ? "1" : "";
                        requestData["transactionType"] = "Void";
                        break;
                }
            }

            // The header type is read after the switch, so it carries "Void" rather than the
            // request's type whenever a transactionType key was present.
            header.transactionType = requestData.ContainsKey("transactionType") ? requestData["transactionType"] : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            // routing follows the same merchantDBA rule as every builder in this class except the
            // cert builder.
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            // posEntryMode is the fixed "3" for reversals too.
            deviceInfo.posEntryMode = "3";
            // Unlike the fallback builder, an empty server entry code falls back to "3" here; a
            // null one is passed on as null.
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            // transId here is the value merged above: the response's TransId if it had one,
            // otherwise the request's transId, or empty when there was no response at all.
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? requestData["reversalType"] : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            // nmiCode is sent only if the request already had that key, and then the nmiCode argument
            // replaces its value. Without the key, nmiCode is blank whatever the argument holds.
            if (requestData.ContainsKey("nmiCode"))
            {
                requestData.Remove("nmiCode");
                requestData.Add("nmiCode", nmiCode);
                transactionData.nmiCode = requestData["nmiCode"];
            }
            else
            {
                transactionData.nmiCode = "";
            }

            // stin is the value chosen earlier: the response's Stin when it had one, the request's
            // stin if the response lacked Stin, and empty when no response was given.
            transactionData.stin = requestData.ContainsKey("stin") ? requestData["stin"] : "";

            // strManualMode is compared with the exact string "1"; any other value, null included,
            // takes the plain branch that sends the amount as given.
            if (PosSdkWebSocketServer.strManualMode == "1")
            {
                // Length > 0 already rules out an empty amount. The IsNullOrEmpty check adds the
                // null test. A missing or empty serviceCharge subtracts nothing.
                if (requestData.ContainsKey("amount") && requestData["amount"].Length > 0 && !(string.IsNullOrEmpty(requestData["amount"])))
                {
                    // The subtraction is done in decimal, then the result goes back to text in the
                    // current culture and through double.Parse before formatting. For example
                    // amount "10" and serviceCharge "2.25" give 7.75, sent as "000000007.75",
                    // while the serviceCharge field below is still sent on its own as
                    // "000000002.25".
                    decimal totalAmount = Convert.ToDecimal(requestData["amount"]) - (requestData.ContainsKey("serviceCharge") && !string.IsNullOrEmpty(requestData["serviceCharge"]) ? Convert.ToDecimal(requestData["serviceCharge"]) : 0);
                    string strtotal = string.Format("{0}", totalAmount);
                    transactionData.amount = double.Parse(strtotal).ToString("000000000.00");
                }
                else
                {
                    transactionData.amount = "";
                }
            }
            else
            {
                // Outside manual mode the amount is the request's amount with nothing taken off,
                // formatted with "000000000.00".
                transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";
            }
            // The remaining money fields use the same parse-and-pad rule in both modes; only
            // amount depends on strManualMode.
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            // The reversal does not reuse additional data from the authorization response; it
            // encodes the server's current strPosAdditionalData, UTF-8 then Base64.
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // Unlike the fallback builder, the reversal carries the tags read from the device
            // event.
            EMVTags emvTags = new EMVTags { tag = emvTagsList };

            // No level 3 items are attached to a reversal, even when the server holds some.
            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;

            // The JSON is written inline instead of through SerializeTransactionData; reading the
            // whole buffer with ms.ToArray and decoding it as UTF-8 gives the same text.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TransactionDataContracts.Transaction));
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, transaction);
            return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);

        }//-- End of function - CreateEMVReversalRequestJson

        /*****
           * function:    CreateSettlementJson
           * description: The method used to create the EMV Auto capture request in json format
           * Request type:EMVSETTLE 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> _requestData,
           *  3.  Dictionary<string, string> authResp,
           *  4.  RENBEREN.Device.Events.DeviceEventArgs authSdkEventArgs,
           *	5.  RENBEREN.Device.Events.DeviceEventArgs settleSdkEventArgs
           * return: string
       *****/
        public static string CreateSettlementJson(int requestType, Dictionary<string, string> _requestData, Dictionary<string, string> authResp, RENBEREN.Device.Events.DeviceEventArgs authSdkEventArgs, RENBEREN.Device.Events.DeviceEventArgs settleSdkEventArgs)
        {
            // Works on a copy of _requestData, so the caller's dictionary is left unchanged. Add
            // is used below for Auth_Response, pin and pinKSN, so the request must not already
            // hold those keys when the response or settle event supplies them, or
            // ArgumentException is thrown.
            Dictionary<string, string> requestData = new Dictionary<string, string>(_requestData);
            if (authResp != null)
            {
                // Stin, AdditionalData and TransId from the authorization response are written
                // with the indexer, which adds or replaces, so they always override the request's
                // stin, additionalData and transId.
                if (authResp.ContainsKey("Stin"))
                {
                    requestData["stin"] = authResp["Stin"];

                }

                // Copying AdditionalData here matters because the additionalData field below is
                // built from this dictionary entry rather than from server state.
                if (authResp.ContainsKey("AdditionalData"))
                {
                    requestData["additionalData"] = authResp["AdditionalData"];

                }

                // Auth_Response goes in with Add, so a request that already carries Auth_Response
                // makes this line throw ArgumentException.
                if (authResp.ContainsKey("Auth_Response"))
                {
                    requestData.Add("Auth_Response", authResp["Auth_Response"]);
                }

                if (authResp.ContainsKey("TransId"))
                {
                    requestData["transId"] = authResp["TransId"];
                }
            }
            // pin and pinKSN come only from the settle event. authSdkEventArgs is read only
            // further down, for two EMV tags.
            if (settleSdkEventArgs.Data.ContainsKey("pin"))
            {
                requestData.Add("pin", settleSdkEventArgs.Data["pin"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("pinKSN"))
            {
                requestData.Add("pinKSN", settleSdkEventArgs.Data["pinKSN"]);
            }

            // For KSN, trackData and the device identity fields the request wins; the settle event
            // only fills keys the request lacks.
            if (settleSdkEventArgs.Data.ContainsKey("KSN") && !requestData.ContainsKey("KSN"))
            {
                requestData.Add("KSN", settleSdkEventArgs.Data["KSN"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("trackData") && !requestData.ContainsKey("trackData"))
            {
                requestData.Add("trackData", settleSdkEventArgs.Data["trackData"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("posAppName") && !requestData.ContainsKey("posAppName"))
            {
                requestData.Add("posAppName", settleSdkEventArgs.Data["posAppName"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("posAppVersion") && !requestData.ContainsKey("posAppVersion"))
            {
                requestData.Add("posAppVersion", settleSdkEventArgs.Data["posAppVersion"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("terminalAppName") && !requestData.ContainsKey("terminalAppName"))
            {
                requestData.Add("terminalAppName", settleSdkEventArgs.Data["terminalAppName"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("terminalAppVersion") && !requestData.ContainsKey("terminalAppVersion"))
            {
                requestData.Add("terminalAppVersion", settleSdkEventArgs.Data["terminalAppVersion"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("emvReader") && !requestData.ContainsKey("emvReader"))
            {
                requestData.Add("emvReader", settleSdkEventArgs.Data["emvReader"]);
            }
            if (settleSdkEventArgs.Data.ContainsKey("serialNumber") && !requestData.ContainsKey("serialNumber"))
            {
                requestData.Add("serialNumber", settleSdkEventArgs.Data["serialNumber"]);
            }

            if (settleSdkEventArgs.Data.ContainsKey("terminalType") && !requestData.ContainsKey("terminalType"))
            {
                requestData.Add("terminalType", settleSdkEventArgs.Data["terminalType"]);
            }

            // The settle event's transactionType replaces the request's when present, and is added
            // when the request has none; without it in the event the request's value stays.
            // Together the two branches act as one add-or-replace.
            if (settleSdkEventArgs.Data.ContainsKey("transactionType") && !requestData.ContainsKey("transactionType"))
            {
                requestData.Add("transactionType", settleSdkEventArgs.Data["transactionType"]);
            }
            else if (settleSdkEventArgs.Data.ContainsKey("transactionType") && requestData.ContainsKey("transactionType"))
            {
                requestData["transactionType"] = settleSdkEventArgs.Data["transactionType"];
            }

            // cardVerification from the settle event always overrides the request's value.
            if (settleSdkEventArgs.Data.ContainsKey("cardVerification"))
            {
                if (requestData.ContainsKey("cardVerification"))
                {
                    requestData["cardVerification"] = settleSdkEventArgs.Data["cardVerification"];
                }
                else
                {
                    requestData.Add("cardVerification", settleSdkEventArgs.Data["cardVerification"]);
                }

            }

            // The settle event must carry a "tagsList" entry; its tags form the start of the list,
            // and two tags from the authorization event are appended further down.
            List<EMVTag> emvTagsList = DeserializeEmvTagsList(settleSdkEventArgs.Data["tagsList"]);

            // The header type is read after the merge, so a transactionType from the settle event
            // is what the settlement is sent with.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            header.transactionType = requestData.ContainsKey("transactionType") ? requestData["transactionType"] : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            // cardVerification here already reflects the settle event whenever the event supplied
            // one.
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // reversalType defaults to "0" in settlement, where the reversal, EMV auth and
            // fallback builders default it to empty.
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? requestData["reversalType"] : "0";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? requestData["nmiCode"] : "";
            transactionData.stin = requestData.ContainsKey("stin") ? requestData["stin"] : "";

            // Same manual-mode rule as the other EMV builders: amount "50.00" with serviceCharge
            // "5.00" gives 45.00, sent as "000000045.00"; a missing or empty serviceCharge
            // subtracts nothing.
            if (PosSdkWebSocketServer.strManualMode == "1")
            {
                if (requestData.ContainsKey("amount") && requestData["amount"].Length > 0 && !(string.IsNullOrEmpty(requestData["amount"])))
                {
                    // Convert.ToDecimal uses the current culture, so the amount text must be
                    // written in that culture's number format or FormatException is thrown.
                    decimal totalAmount = Convert.ToDecimal(requestData["amount"]) - (requestData.ContainsKey("serviceCharge") && !string.IsNullOrEmpty(requestData["serviceCharge"]) ? Convert.ToDecimal(requestData["serviceCharge"]) : 0);
                    string strtotal = string.Format("{0}", totalAmount);
                    transactionData.amount = double.Parse(strtotal).ToString("000000000.00");
                }
                else
                {
                    transactionData.amount = "";
                }
            }
            else
            {
                // Outside manual mode the amount is the request's value reformatted, with no
                // service charge taken off.
                transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";
            }

            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";

            // additionalData comes from the request dictionary, possibly replaced above by the
            // response's AdditionalData, not from the server's strPosAdditionalData. It is read
            // with the indexer, so if neither the request nor the response supplied it a
            // KeyNotFoundException is thrown. The text is then encoded as UTF-8 and Base64.
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(requestData["additionalData"]);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // When an authorization event is given, its "tagsList" must exist and is read; only
            // entries whose tag equals "9F39" or "9F5B" are appended after the settle event's
            // tags, in the auth list's order. The comparison is case-sensitive, so "9f39" is not
            // copied, and the settle list is not checked first, so a tag can appear twice.
            if (authSdkEventArgs != null)
            {
                List<EMVTag> emvTagsListFromAuth = DeserializeEmvTagsList(authSdkEventArgs.Data["tagsList"]);
                foreach (EMVTag item in emvTagsListFromAuth)
                {
                    // Each matching item is appended as the same EMVTag object read from the auth
                    // list, so its value is sent exactly as the authorization event held it.
                    if (item.tag == "9F39")
                    {
                        emvTagsList.Add(item);
                    }
                    else if (item.tag == "9F5B")
                    {
                        emvTagsList.Add(item);
                    }
                }
            }

            // No level 3 items are attached to a settlement.
            EMVTags emvTags = new EMVTags { tag = emvTagsList };
            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;

            // Written inline with the same serializer and UTF-8 decoding as the reversal builder.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TransactionDataContracts.Transaction));
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, transaction);
            return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
        }
        //-- End of function - CreateSettlementJson

        /*****
           * function:    CreateEMVAuthRequestJson
           * description: Function to create the EMVAuth request in json format
           *				while swiping the card
           * Request type:EMVAUTH 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> _requestData,
           * return: string
       *****/
        public static string CreateEMVAuthRequestJson(int requestType, Dictionary<string, string> _requestData, DeviceEventArgs e)
        {
            // requestData is assigned the caller's own dictionary, so every key added below stays
            // in _requestData after return. pin and pinKSN are added with Add, which throws
            // ArgumentException if the caller's dictionary already holds them.
            Dictionary<string, string> requestData = new Dictionary<string, string>();
            requestData = _requestData;

            // pin and pinKSN are taken only from the device event and added only when the event
            // has them; they are not replaced if the request already holds them, since Add throws
            // instead.
            if (e.Data.ContainsKey("pin"))
            {
                requestData.Add("pin", e.Data["pin"]);
            }

            if (e.Data.ContainsKey("pinKSN"))
            {
                requestData.Add("pinKSN", e.Data["pinKSN"]);
            }

            // For KSN, trackData and the device identity fields the request wins; the event
            // supplies only keys the request is missing.
            if (e.Data.ContainsKey("KSN") && !requestData.ContainsKey("KSN"))
            {
                requestData.Add("KSN", e.Data["KSN"]);
            }

            if (e.Data.ContainsKey("trackData") && !requestData.ContainsKey("trackData"))
            {
                requestData.Add("trackData", e.Data["trackData"]);
            }

            if (e.Data.ContainsKey("posAppName") && !requestData.ContainsKey("posAppName"))
            {
                requestData.Add("posAppName", e.Data["posAppName"]);
            }

            if (e.Data.ContainsKey("posAppVersion") && !requestData.ContainsKey("posAppVersion"))
            {
                requestData.Add("posAppVersion", e.Data["posAppVersion"]);
            }

            if (e.Data.ContainsKey("terminalAppName") && !requestData.ContainsKey("terminalAppName"))
            {
                requestData.Add("terminalAppName", e.Data["terminalAppName"]);
            }

            if (e.Data.ContainsKey("terminalAppVersion") && !requestData.ContainsKey("terminalAppVersion"))
            {
                requestData.Add("terminalAppVersion", e.Data["terminalAppVersion"]);
            }

            if (e.Data.ContainsKey("emvReader") && !requestData.ContainsKey("emvReader"))
            {
                requestData.Add("emvReader", e.Data["emvReader"]);
            }

            if (e.Data.ContainsKey("serialNumber") && !requestData.ContainsKey("serialNumber"))
            {
                requestData.Add("serialNumber", e.Data["serialNumber"]);
            }

            if (e.Data.ContainsKey("terminalType") && !requestData.ContainsKey("terminalType"))
            {
                requestData.Add("terminalType", e.Data["terminalType"]);
            }

            // cardVerification from the device event always overrides the request's value.
            if (e.Data.ContainsKey("cardVerification"))
            {
                if (requestData.ContainsKey("cardVerification"))
                {
                    requestData["cardVerification"] = e.Data["cardVerification"];
                }
                else
                {
                    requestData.Add("cardVerification", e.Data["cardVerification"]);
                }

            }


            // The device event must carry a "tagsList" JSON array; a missing entry throws
            // KeyNotFoundException and malformed JSON throws from the serializer.
            List<EMVTag> emvTagsList = DeserializeEmvTagsList(e.Data["tagsList"]);

            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // The header type is the request's own transactionType; unlike the reversal and
            // settlement builders, nothing here rewrites it.
            header.transactionType = requestData.ContainsKey("transactionType") ? requestData["transactionType"] : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            // Identifiers such as transId, reversalType and stin are sent as the request holds
            // them; no authorization response is merged in for an authorization.
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? requestData["reversalType"] : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? requestData["nmiCode"] : "";

            transactionData.stin = requestData.ContainsKey("stin") ? requestData["stin"] : "";

            // In manual mode the sent amount is amount minus serviceCharge. For example, amount
            // "25.00" and serviceCharge "1.50" give 23.50, sent as "000000023.50". A missing or
            // empty serviceCharge subtracts nothing. If amount is empty, amount is sent blank.
            if (PosSdkWebSocketServer.strManualMode == "1")
            {
                if (requestData.ContainsKey("amount") && requestData["amount"].Length > 0 && !(string.IsNullOrEmpty(requestData["amount"])))
                {
                    // Convert.ToDecimal and the later double.Parse both use the current culture,
                    // so amount and serviceCharge must be written in that culture's number format.
                    decimal totalAmount = Convert.ToDecimal(requestData["amount"]) - (requestData.ContainsKey("serviceCharge") && !string.IsNullOrEmpty(requestData["serviceCharge"]) ? Convert.ToDecimal(requestData["serviceCharge"]) : 0);
                    string strtotal = string.Format("{0}", totalAmount);
                    transactionData.amount = double.Parse(strtotal).ToString("000000000.00");
                }
                else
                {
                    transactionData.amount = "";
                }
            }
            else
            {
                // Outside manual mode the amount is the request's value reformatted, with no
                // service charge taken off.
                transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";
            }
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            // cat_indicator and saf_indicator default to "0" when absent, as in the fallback
            // builder.
            transactionData.cat_indicator = requestData.ContainsKey("cat_indicator") ? requestData["cat_indicator"] : "0";
            transactionData.saf_indicator = requestData.ContainsKey("saf_indicator") ? requestData["saf_indicator"] : "0";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";

            // additionalData is the server's strPosAdditionalData, UTF-8 then Base64, as in the
            // fallback and reversal builders.
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            EMVTags emvTags = new EMVTags { tag = emvTagsList };
            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            // Level 3 items follow the fallback builder's rule: attached only when the server's
            // list exists and is not empty.
            if (PosSdkWebSocketServer.Level3items != null && PosSdkWebSocketServer.Level3items.Count > 0)
                transaction.level_3 = new Level3 { items = TransactionDataHelper.WebSocketLevel3ItemsToDataContractLevel3Items(PosSdkWebSocketServer.Level3items) };

            // Written inline with the same serializer and UTF-8 decoding as the reversal and
            // settlement builders.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TransactionDataContracts.Transaction));
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, transaction);
            return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
        }//-- End of function - CreateEMVAuthRequestJson

        /*****
           * function:    SerializeTransactionData
           * Input:
           *	1.  transaction object
           * return: string
           * description: The method is used to serialize the transaction object
           *              to the json string
       *****/

        public static string SerializeTransactionData(TransactionDataContracts.Transaction transaction)
        {
            // Writes the contract as JSON into memory, then rewinds before reading. WriteObject
            // leaves the position at the end, so without resetting it to 0 ReadToEnd would return
            // an empty string.
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TransactionDataContracts.Transaction));
            ser.WriteObject(stream, transaction);
            // StreamReader decodes the bytes as UTF-8 by default, which matches the encoding
            // DataContractJsonSerializer writes.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }//--End of function SerializeTransactionData


        /******************************************************************
        * function:    SerializeEmvTagsList
        * description: This function serializes the list of EMV tag
        * parameters:  
        *               List<EMVTag> tagslist - list of EMV tag
        * return:	    string	serialized json string 
        ******************************************************************/
        public static string SerializeEmvTagsList(List<EMVTag> tagslist)
        {
            // Delegates to the device SDK's conversion helper; the JSON layout is whatever that
            // helper writes.
            return RENBEREN.Device.Util.Conversion.SerializeEmvTagsList(tagslist);
        }//--End of function SerializeEmvTagsList


        /******************************************************************
        * function:    DeserializeEmvTagsList | DeserializeEmvTagList
        * description: This function deserializes the list of EMV tag
        * parameters:  
        *               string jsonstr - serialized json string   
        * return:	    List of EmvTag 
        ******************************************************************/
        public static List<EMVTag> DeserializeEmvTagsList(string jsonstr)
        {
            // Parses a JSON array of EMVTag objects from the UTF-8 bytes of jsonstr. A null
            // jsonstr makes GetBytes throw ArgumentNullException, and malformed JSON makes
            // ReadObject throw SerializationException.
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(List<EMVTag>));
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonstr));
            // ReadObject is asked for List<EMVTag>, so the cast yields that list; the JSON literal
            // null yields a null list.
            return deserializer.ReadObject(ms) as List<EMVTag>;
        }//--End of function DeserializeEmvTagsList

        /*****
           * function:    ReversalType
           * description: Function to return the reversal type needed for sawipe void
           * Input:
           *	1.  string data
           * return: String
       *****/
        public static string ReversalType(string data)
        {
            // Returns "0" unless data matches. string.Compare with ignoreCase true ignores case,
            // so "sale", "Sale" and "SALE" all give "1" and "auth" gives "2". A null data compares
            // as less than either literal, so it also gives "0".
            string returnStr = "0";

            // Unlike the case-sensitive switch in CreateEMVReversalRequestJson, only two types are
            // mapped here and any other text, such as "Refund", returns "0".
            if (string.Compare(data, "SALE", true) == 0)
            {
                returnStr = "1";
            }
            else if (string.Compare(data, "AUTH", true) == 0)
            {
                returnStr = "2";
            }

            return returnStr;

        }//--End of function ReversalType

        /*****
          * function:    CreateVoidAuthReqJson
          * description: Function to create the swipe void json
          * Request type:REQUESTTYPE VOIDAUTH 
          * Input:
          *	1.  int requestType, 
          *	2.  Dictionary<string, string> requestData,
          *	3.  string strSTIN,
          *	4.  string lastTransType,
          *	5.  string strAmount
          * return: string
      *****/
        public static string CreateVoidAuthReqJson(int requestType, Dictionary<string, string> requestData, string strSTIN, string lastTransType, string strAmount)
        {
            // Most values here depend on the request only through which keys exist. The header
            // type is the fixed "Void" when transactionType is present, whatever its value, and
            // empty otherwise.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // requestData is only read in this builder; the caller's dictionary is not changed.
            header.transactionType = requestData.ContainsKey("transactionType") ? "Void" : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            // When the request lacks terminalType or the app names and versions, this builder
            // sends fixed literals instead of empty strings, unlike the force and return builders.
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "22";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            // An empty server entry code falls back to "3"; a null one is passed on as null.
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "EMV_SDK";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "101010";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "INGNAR_RBA";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "0000";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // lastTransType picks the code by exact, case-sensitive match: "SALE" gives "1",
            // "AUTH" gives "2", anything else "1". The code is sent only if the request has a
            // reversalType key; otherwise reversalType is empty. For instance "AUTH" with a
            // reversalType key gives "2", while "auth" gives "1".
            if (lastTransType == "SALE")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            else if (lastTransType == "AUTH")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "2" : "";
            }
            else
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            // The request's authCode key only switches this field on; its value is the server's
            // strAuthCode. nmiCode likewise becomes the fixed "0" when its key exists.
            transactionData.authCode = requestData.ContainsKey("authCode") ? PosSdkWebSocketServer.strAuthCode : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            // stin is the strSTIN argument when the request has a stin key, and empty otherwise;
            // the request's own stin value is not sent.
            transactionData.stin = requestData.ContainsKey("stin") ? strSTIN : "";
            // The amount comes from strAmount, not from the request, but only when the request's
            // own amount is non-empty. With request amount "1" and strAmount "20.5" the field is
            // "000000020.50"; with an empty request amount it is empty whatever strAmount holds. A
            // non-numeric or null strAmount makes double.Parse throw.
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(strAmount).ToString("000000000.00") : "";//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            // trackData is always sent empty; KSN, pin and the other card fields are still copied
            // from the request.
            transactionData.trackData = "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // A void carries no EMV tags and no level 3 items.
            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            return SerializeTransactionData(transaction);
        }//-- End of function CreateVoidAuthReqJson -----------------

        /*****
           * function:    CreateForceAuthReqJson
           * description: Function to create the swipe Force json
           * Request type:REQUESTTYPE FORCE 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> requestData,
           *	3.  string strSTIN,
           *	4.  string lastTransType,
           *	5.  string strAmount
           * return: string
       *****/
        public static string CreateForceAuthReqJson(int requestType, Dictionary<string, string> requestData, string strSTIN, string lastTransType, string strAmount)
        {
            // Builds from the same inputs as the void builder. Apart from the header type it
            // differs in fixing posEntryCode, reading the tip from server state and attaching
            // level 3 items.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // The header type is the fixed "Force" when the request has transactionType, and empty
            // otherwise.
            header.transactionType = requestData.ContainsKey("transactionType") ? "Force" : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            // Device identity fields fall back to empty strings here, not to the fixed literals
            // the void builder uses.
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            // posEntryCode is the fixed "3" and ignores the server's strPosEntryCode, as in the
            // cert builder.
            deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // Same lastTransType mapping as the void builder: exact "SALE" gives "1", "AUTH" "2",
            // anything else "1", and only when the request has a reversalType key.
            if (lastTransType == "SALE")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            else if (lastTransType == "AUTH")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "2" : "";
            }
            else
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            // authCode, nmiCode and stin follow the void rules: the server's strAuthCode, the
            // fixed "0" and the strSTIN argument, each only when its key is in the request.
            transactionData.authCode = requestData.ContainsKey("authCode") ? PosSdkWebSocketServer.strAuthCode : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            transactionData.stin = requestData.ContainsKey("stin") ? strSTIN : "";
            // As in the void builder, strAmount supplies the value and the request's amount only
            // decides whether it is sent; an empty request amount sends an empty amount.
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(strAmount).ToString("000000000.00") : "";//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            // The tip follows its own rule: the request's tip key only switches it on and the
            // value comes from the server's strTip. An empty strTip sends an empty tip, a null
            // strTip makes .Length throw NullReferenceException, and strTip "3" gives
            // "000000003.00".
            transactionData.tip = requestData.ContainsKey("tip") && PosSdkWebSocketServer.strTip.Length > 0 ? double.Parse(PosSdkWebSocketServer.strTip).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            // trackData is always sent empty, as in the void and return builders.
            transactionData.trackData = "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";

            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // A force request carries no EMV tags.
            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            // Level 3 items are attached under the same rule as the fallback and EMV auth
            // builders; the void and return builders never attach them.
            if (PosSdkWebSocketServer.Level3items != null && PosSdkWebSocketServer.Level3items.Count > 0)
                transaction.level_3 = new Level3 { items = TransactionDataHelper.WebSocketLevel3ItemsToDataContractLevel3Items(PosSdkWebSocketServer.Level3items) };
            return SerializeTransactionData(transaction);
        }//-- End of function CreateForceAuthReqJson -----------------

        /*****
           * function:    CreateReturnAuthReqJson
           * description: Function to create the swipe Return json
           * Request type:REQUESTTYPE RETURN 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> requestData,
           *	3.  string strSTIN,
           *	4.  string lastTransType,
           *	5.  string strAmount
           * return: string
       *****/
        public static string CreateReturnAuthReqJson(int requestType, Dictionary<string, string> requestData, string strSTIN, string lastTransType, string strAmount)
        {
            // Mirrors the void builder except for the header type and the empty, rather than
            // fixed, fallbacks for device fields.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // The header type is the fixed upper-case "RETURN" when the request has
            // transactionType, and empty otherwise.
            header.transactionType = requestData.ContainsKey("transactionType") ? "RETURN" : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // Same lastTransType mapping as the void and force builders, sent only when the
            // request has a reversalType key.
            if (lastTransType == "SALE")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            else if (lastTransType == "AUTH")
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "2" : "";
            }
            else
            {
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            }
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            // authCode comes from the server's strAuthCode and stin from strSTIN, each gated on
            // its key in the request.
            transactionData.authCode = requestData.ContainsKey("authCode") ? PosSdkWebSocketServer.strAuthCode : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            transactionData.stin = requestData.ContainsKey("stin") ? strSTIN : "";
            // strAmount supplies the value only when the request's own amount is non-empty; "9.99"
            // becomes "000000009.99".
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(strAmount).ToString("000000000.00") : "";//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            // trackData is always sent empty.
            transactionData.trackData = "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";

            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // A return carries no EMV tags and no level 3 items.
            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            return SerializeTransactionData(transaction);
        }//-- End of function CreateReturnAuthReqJson -----------------

        /*****
           * function:    CreateReceiptReqJson
           * description: Function to create the Receipt request json
           * Request type:RECEIPT 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> requestData,
           *	3.  string strSTIN,
           *	4.  string strAdditionalData
           * return: string
       *****/
        public static string CreateReceiptReqJson(int requestType, Dictionary<string, string> requestData, string strSTIN, string strAdditionalData)
        {
            // Builds a receipt request whose identifiers come partly from the arguments: stin from
            // strSTIN and additionalData from strAdditionalData.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // The header type is the fixed "Receipt" when the request has transactionType.
            header.transactionType = requestData.ContainsKey("transactionType") ? "Receipt" : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // reversalType is the fixed "0" when the key exists and is never the request's value.
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? "0" : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            // Unlike the void, force and return builders, authCode here is the request's own
            // value, not the server's strAuthCode.
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            // stin is the strSTIN argument when the request has a stin key, and empty otherwise.
            transactionData.stin = requestData.ContainsKey("stin") ? strSTIN : "";
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            // trackData is copied from the request here, unlike the void, force and return
            // builders that always blank it.
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            // additionalData comes from the strAdditionalData argument, encoded as UTF-8 then
            // Base64; for example "OK" becomes "T0s=". A null argument makes GetBytes throw
            // ArgumentNullException.
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(strAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            return SerializeTransactionData(transaction);
        }//-- End of function CreateReceiptReqJson -----------------

        /*****
           * function:    	CreateCertReqJson
           * description: 	This function creates the cert info request json string
           * parameters: 		
           *					int requestType 
           *					Dictionary<string, string> requestData
           * return:	    	string cert info request json
       *****/
        public static string CreateCertReqJson(int requestType, Dictionary<string, string> requestData)
        {
            // This header gets no routing value, unlike every other builder in this class; the
            // field is left unset.
            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
            // The header type is the fixed "CertInfo" when the request has transactionType.
            header.transactionType = requestData.ContainsKey("transactionType") ? "CertInfo" : "";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            // posEntryCode is the fixed "3" and ignores the server's entry code.
            deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
            // reversalType is the fixed "1" when the key exists.
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? "1" : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            // stin here is the request's own value, not an argument or server state.
            transactionData.stin = requestData.ContainsKey("stin") ? requestData["stin"] : "";
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            // additionalData is not compulsory, it is only set to make compulsory in validation
            transactionData.additionalData = requestData.ContainsKey("additionalData") ? requestData["additionalData"] : "YYYYYYYY7YYY099888JDAOIADNDIDIDKIDjkladlkjdaflkdjfdEE8888HHHHHDHHDDDDDDDDDDDDDDD77777777777777VVVVVVVVVVVVVVVVVVVVV";

            // The cert request carries no EMV tags.
            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;
            return SerializeTransactionData(transaction);
        }//-- End of function CreateCertReqJson -----------------
        /*****
           * function:    CreateReturnAuthReq
           * description: Function to create the revert auth
           * Request type:REQUESTTYPE RETURN 
           * Input:
           *	1.  strAmount,
           *	2.  strSTIN
           * return: string
       *****/
        public static string CreateReturnAuthReq(string strAmount, string strSTIN)
        {
            // The dictionary is always empty, so every ContainsKey test is false and each field
            // takes its fallback literal. Only strAmount, strSTIN, the server entry code and the
            // server additional data vary between calls.
            Dictionary<string, string> requestData = new Dictionary<string, string>();

            TransactionDataContracts.Header header = new TransactionDataContracts.Header();
            // header, merchant and transaction defaults here include fixed identifier literals
            // that are sent on every call, since no caller data reaches those fields.
            header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "000001";
            header.transactionType = requestData.ContainsKey("transactionType") ? "RETURN" : "RETURN";
            header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "Credit";
            header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

            TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
            merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "000003749612";
            merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "002";
            merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "1234";
            merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "VIABLED";
            merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

            TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
            deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
            deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
            deviceInfo.posEntryMode = "3";
            deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
            if (deviceInfo.posEntryCode == "")
                deviceInfo.posEntryCode = "3";
            deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
            deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
            deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
            deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

            TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
            transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
            // cardVerification and purchaseCard fall back to empty strings here, where the other
            // builders send "0".
            transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "";
            transactionData.reversalType = requestData.ContainsKey("reversalType") ? "" : "";
            transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
            transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
            transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
            transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";
            // stin is strSTIN on every call, with no key check.
            transactionData.stin = strSTIN;
            // strAmount is sent exactly as passed, with no parsing and no "000000000.00"
            // formatting, so the caller must supply the final text; a null strAmount is sent as
            // null.
            transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : strAmount;//
            transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
            transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
            transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
            transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
            transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
            transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
            transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
            transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
            transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
            // purchaseCard is empty because the dictionary never has the key and this builder's
            // fallback is "" rather than "0".
            transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "";
            transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
            transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
            transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
            transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
            transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
            transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
            transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
            transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
            transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";
            Byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
            transactionData.additionalData = Convert.ToBase64String(bytes);

            // This return request carries no EMV tags and no level 3 items.
            EMVTags emvTags = new EMVTags { tag = null };

            TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();
            transaction.header = header;
            transaction.merchantData = merchantData;
            transaction.deviceInfo = deviceInfo;
            transaction.transactionData = transactionData;
            transaction.emvTags = emvTags;

            return SerializeTransactionData(transaction);
        }//-- End of function CreateReturnAuthReq

        /*****
           * function:    CreateManAuthReqJson
           * description: Function to create the EMVAuth request in json format
           *				while manually key in the data
           * Request type:EMVMANAUTH 
           * Input:
           *	1.  int requestType, 
           *	2.  Dictionary<string, string> _requestData,
           *  3.  string EMVList
           * return: string
       *****/
        public static string CreateManAuthReqJson(int requestType, Dictionary<string, string> requestData, string EMVList)
        {
            {
                // Builds a keyed-in authorization from the request alone; no device event is
                // merged in, and the EMV tags arrive as the JSON string EMVList. The extra braces
                // around the body only scope its locals.
                TransactionDataContracts.Header header = new TransactionDataContracts.Header();
                header.companyId = requestData.ContainsKey("companyId") ? requestData["companyId"] : "";
                header.transactionType = requestData.ContainsKey("transactionType") ? requestData["transactionType"] : "";
                header.transactionSuperType = requestData.ContainsKey("transactionSuperType") ? requestData["transactionSuperType"] : "";
                header.routing = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "ASTREX";

                TransactionDataContracts.MerchantData merchantData = new TransactionDataContracts.MerchantData();
                merchantData.mid = requestData.ContainsKey("mid") ? requestData["mid"] : "";
                merchantData.tid = requestData.ContainsKey("tid") ? requestData["tid"] : "";
                merchantData.bankId = requestData.ContainsKey("bankId") ? requestData["bankId"] : "";
                merchantData.merchantDBA = requestData.ContainsKey("merchantDBA") ? requestData["merchantDBA"] : "";
                merchantData.accountId = requestData.ContainsKey("accountId") ? requestData["accountId"] : "";

                TransactionDataContracts.DeviceInfo deviceInfo = new TransactionDataContracts.DeviceInfo();
                deviceInfo.terminalType = requestData.ContainsKey("terminalType") ? requestData["terminalType"] : "";
                deviceInfo.serialNumber = requestData.ContainsKey("serialNumber") ? requestData["serialNumber"] : "";
                // posEntryMode is the fixed "3"; an empty server entry code falls back to "3".
                deviceInfo.posEntryMode = "3";
                deviceInfo.posEntryCode = PosSdkWebSocketServer.strPosEntryCode;
                if (deviceInfo.posEntryCode == "")
                    deviceInfo.posEntryCode = "3";
                deviceInfo.posAppName = requestData.ContainsKey("posAppName") ? requestData["posAppName"] : "";
                deviceInfo.posAppVersion = requestData.ContainsKey("posAppVersion") ? requestData["posAppVersion"] : "";
                deviceInfo.terminalAppName = requestData.ContainsKey("terminalAppName") ? requestData["terminalAppName"] : "";
                deviceInfo.terminalAppVersion = requestData.ContainsKey("terminalAppVersion") ? requestData["terminalAppVersion"] : "";

                TransactionDataContracts.TransactionData transactionData = new TransactionDataContracts.TransactionData();
                // transId and reversalType are the request's own values, not overridden by any
                // response.
                transactionData.transId = requestData.ContainsKey("transId") ? requestData["transId"] : "";
                transactionData.cardVerification = requestData.ContainsKey("cardVerification") ? requestData["cardVerification"] : "0";
                transactionData.reversalType = requestData.ContainsKey("reversalType") ? requestData["reversalType"] : "";
                transactionData.purchaseId = requestData.ContainsKey("purchaseId") ? requestData["purchaseId"] : "";
                transactionData.authCode = requestData.ContainsKey("authCode") ? requestData["authCode"] : "";
                transactionData.partialApproval = requestData.ContainsKey("partialApproval") ? requestData["partialApproval"] : "";
                // nmiCode is the fixed "0" when the key exists, and empty otherwise.
                transactionData.nmiCode = requestData.ContainsKey("nmiCode") ? "0" : "";

                // Both branches give "", so stin is always sent empty whether or not the request
                // has a stin key.
                transactionData.stin = requestData.ContainsKey("stin") ? "" : "";
                // The amount is formatted directly; strManualMode is not consulted, so no service
                // charge is subtracted. "100" becomes "000000100.00".
                transactionData.amount = requestData.ContainsKey("amount") && requestData["amount"].Length > 0 ? double.Parse(requestData["amount"]).ToString("000000000.00") : "";
                transactionData.adjustedAmount = requestData.ContainsKey("adjustedAmount") && requestData["adjustedAmount"].Length > 0 ? double.Parse(requestData["adjustedAmount"]).ToString("000000000.00") : "";
                transactionData.tax = requestData.ContainsKey("tax") && requestData["tax"].Length > 0 ? double.Parse(requestData["tax"]).ToString("000000000.00") : "";
                transactionData.tip = requestData.ContainsKey("tip") && requestData["tip"].Length > 0 ? double.Parse(requestData["tip"]).ToString("000000000.00") : "";
                transactionData.convenienceFee = requestData.ContainsKey("convenienceFee") && requestData["convenienceFee"].Length > 0 ? double.Parse(requestData["convenienceFee"]).ToString("000000000.00") : "";
                transactionData.serviceCharge = requestData.ContainsKey("serviceCharge") && requestData["serviceCharge"].Length > 0 ? double.Parse(requestData["serviceCharge"]).ToString("000000000.00") : "";
                transactionData.cashBack = requestData.ContainsKey("cashBack") && requestData["cashBack"].Length > 0 ? double.Parse(requestData["cashBack"]).ToString("000000000.00") : "";
                transactionData.taxFlag = requestData.ContainsKey("taxFlag") ? requestData["taxFlag"] : "0";
                transactionData.emvReader = requestData.ContainsKey("emvReader") ? requestData["emvReader"] : "";
                transactionData.fallback = requestData.ContainsKey("fallback") ? requestData["fallback"] : "0";
                transactionData.purchaseCard = requestData.ContainsKey("purchaseCard") ? requestData["purchaseCard"] : "0";
                transactionData.trackData = requestData.ContainsKey("trackData") ? requestData["trackData"] : "";
                transactionData.KSN = requestData.ContainsKey("KSN") ? requestData["KSN"] : "";
                transactionData.keySlot = requestData.ContainsKey("keySlot") ? requestData["keySlot"] : "";
                transactionData.pin = requestData.ContainsKey("pin") ? requestData["pin"] : "";
                transactionData.pinKSN = requestData.ContainsKey("pinKSN") ? requestData["pinKSN"] : "";
                transactionData.cvv2 = requestData.ContainsKey("cvv2") ? requestData["cvv2"] : "";
                transactionData.expDate = requestData.ContainsKey("expDate") ? requestData["expDate"] : "";
                transactionData.zipCode = requestData.ContainsKey("zipCode") ? requestData["zipCode"] : "";
                transactionData.street = requestData.ContainsKey("street") ? requestData["street"] : "";

                // additionalData is the server's strPosAdditionalData, UTF-8 then Base64.
                Byte[] bytes = null;
                bytes = Encoding.UTF8.GetBytes(PosSdkWebSocketServer.strPosAdditionalData);
                transactionData.additionalData = Convert.ToBase64String(bytes);

                // EMVList must be a JSON array of EMV tags; a null string makes
                // DeserializeEmvTagsList throw ArgumentNullException, and malformed JSON throws
                // from the serializer.
                List<EMVTag> emvTagsList = DeserializeEmvTagsList(EMVList);

                EMVTags emvTags = new EMVTags { tag = emvTagsList };

                // No level 3 items are attached, even when the server holds some.
                TransactionDataContracts.Transaction transaction = new TransactionDataContracts.Transaction();

                transaction.header = header;
                transaction.merchantData = merchantData;
                transaction.deviceInfo = deviceInfo;
                transaction.transactionData = transactionData;
                transaction.emvTags = emvTags;

                return SerializeTransactionData(transaction);
            }

        }//-- End of function CreateManAuthReqJson

    }
}
