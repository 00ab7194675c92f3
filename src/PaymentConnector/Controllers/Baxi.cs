/*
 * Wraps a BBS.BAXI `BaxiCtrl` payment terminal control behind a small API and exposes its results
 * as this class's delegate callbacks. Public methods such as Send, Abort, EndOfDay and SetLanguage
 * build argument objects, call the control, and pass its integer result through
 * CheckMethodRejected. The control's events come back into the private handlers. Print events
 * gather receipt text into two fields, and the local-mode event reports the transaction result
 * with those receipts and then resets the per-transaction state. A test flag on Send simulates a
 * purchase by feeding made-up print and local-mode data through the same handlers, without
 * touching the terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DraveNex.Models;
using BBS.BAXI;
using System.IO;
using System.Dynamic;
using System.Reflection;

namespace DraveNex.Controllers
{
    public class Baxi
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Baxi));

        private static readonly String DeviceName = "Nets Baxi";
        /// <summary>
        /// Backing field for the control; Dispose sets it to null, so the next BaxiCtrl access
        /// builds a new instance with all handlers attached again.
        /// </summary>
        private BaxiCtrl _BaxiCtrl;
        private BaxiCtrl BaxiCtrl
        {
            // The first access creates and configures the control and subscribes the five event
            // handlers, so any public method can be the first call made.
            get
            {
                if (_BaxiCtrl == null)
                {
                    _BaxiCtrl = new BaxiCtrl();
                    // The log folder is built from the process's current directory at the moment
                    // of first access, with a backslash separator.
                    _BaxiCtrl.LogFilePath = Directory.GetCurrentDirectory() + "\\log";
                    _BaxiCtrl.LogFilePrefix = "baxi";
                    _BaxiCtrl.MultiInstanceConfigFile = null;
                    _BaxiCtrl.UseExtendedLocalMode = 1;
                    _BaxiCtrl.AlwaysUseTotalAmountInExtendedLM = 1;
                    _BaxiCtrl.PinByPass = 1;
                    _BaxiCtrl.OnLocalMode += OnBaxiLocalMode;
                    _BaxiCtrl.OnJsonReceived += OnBaxiJsonReceived;
                    _BaxiCtrl.OnDisplayText += OnBaxiDisplayText;
                    _BaxiCtrl.OnPrintText += OnBaxiPrintText;
                    _BaxiCtrl.OnError += OnBaxiError;
                }

                return _BaxiCtrl;
            }
            set { _BaxiCtrl = value; }
        }

        /// <summary>
        /// The unit separator splits fields and the record separator ends the record in the TLD
        /// command built by SetLanguage.
        /// </summary>
        static readonly char ASCII_RECORD_SEPARATOR = Convert.ToChar(0x1E);
        static readonly char ASCII_UNIT_SEPARATOR = Convert.ToChar(0x1F);

        private BaxiSettings _Settings;
        public BaxiSettings Settings
        {
            get
            {
                if (_Settings == null)
                {
                    _Settings = new BaxiSettings();
                }
                return _Settings;
            }
        }

        /// <summary>
        /// Set when TransferAmount is accepted and cleared by the local-mode handler; IsBankMode
        /// reports it only while the control is open.
        /// </summary>
        private bool bankMode;
        /// <summary>
        /// Set by the administrative commands; when an administrative result arrives, it decides
        /// whether the collected receipts are shown through OnLogMessage.
        /// </summary>
        private bool showReceipt;

        /// <summary>
        /// The first print event fills the payer receipt and every later one is appended to the
        /// payee receipt, until the local-mode handler resets both.
        /// </summary>
        private string PayersReceiptText;
        private string PayeesReceiptText;

        public delegate void OnEvent();
        public OnEvent OnOpen;
        public OnEvent OnClose;
        public OnEvent OnPinByPass;

        public delegate void OnDynamicEvent(dynamic data);
        public OnDynamicEvent OnPayment;
        public OnDynamicEvent OnRejected;
        public delegate void OnTextSuccessEvent(string text, bool success = true);
        public OnTextSuccessEvent OnLogMessage;
        public OnEvent OnLogClear;

        /// <summary>
        /// Receives the outcome of each transaction; whichever branch runs, the four
        /// per-transaction fields are cleared at the end so the next transaction starts empty.
        /// </summary>
        private void OnBaxiLocalMode(object sender, LocalModeEventArgs args)
        {
            args.LocalModeResultData = null;

            switch (args.Result)
            {
                // Transaction OK (financial)
                case 0:
                    log.Info("Financial Transaction OK, Ref=" + args.StanAuth + ", Amount=" + args.TotalAmount);

                    // Reflection copies every runtime field of the args, including non-public
                    // ones, into a name-to-text map, skipping null and empty-string values.
                    var payment = new Dictionary<string, string>();
                    var fields = args.GetType().GetRuntimeFields();
                    foreach (var field in fields)
                    {
                        var val = field.GetValue(args);
                        if (val != null && !val.Equals(""))
                        {
                            payment.Add(field.Name, val.ToString());
                        }
                    }
                    if (PayersReceiptText != null)
                    {
                        payment.Add("PayersReceiptText", PayersReceiptText);
                    }
                    if (PayeesReceiptText != null)
                    {
                        payment.Add("PayeesReceiptText", PayeesReceiptText);
                    }
                    if (OnPayment != null) OnPayment(payment);
                    break;

                // Transaction OK (administrative)
                case 1:
                    // Only logged when there is an amount or a reference to report.
                    if (args.TotalAmount != 0 || args.StanAuth != "")
                    {
                        log.Info("Administrative Transaction , Ref=" + args.StanAuth + ", Amount=" + args.TotalAmount);
                    }

                    if (showReceipt)
                    {
                        // The log is cleared first so that the receipts replace what was displayed
                        // before.
                        if (OnLogClear != null) OnLogClear();
                        if (PayersReceiptText != null)
                        {
                            if (OnLogMessage != null)
                                OnLogMessage(PayersReceiptText.Trim(), true);
                        }
                        if (PayeesReceiptText != null)
                        {
                            if (OnLogMessage != null)
                                OnLogMessage(PayeesReceiptText.Trim(), true);
                        }

                    }
                    break;

                // Transaction rejected
                case 2:
                    log.Warn("Transaction rejected " + ToJson(args));

                    // Consumers receive only the response code and rejection reason under the keys
                    // "code" and "reason".
                    var rejected = new Dictionary<string, string>();
                    rejected.Add("code", args.ResponseCode);
                    rejected.Add("reason", args.RejectionReason);

                    if (OnRejected != null) OnRejected(rejected);
                    break;

                // Loyalty Transaction data
                case 3:
                    log.Info("Loyalty Transaction " + ToJson(args));
                    if (OnLogMessage != null)
                        OnLogMessage("Loyalty Transaction", true);
                    break;

                // Lost comm
                case 99:
                    log.Error("Lost communication with terminal" + ToJson(args));
                    if (OnLogMessage != null)
                        OnLogMessage("Lost communication with terminal", false);
                    // Lost communication also raises OnClose so consumers treat the terminal as
                    // disconnected, although the control itself is not closed here.
                    if (OnClose != null) OnClose();
                    break;

                default:
                    log.Error("Unknown result " + ToJson(args));
                    break;
            }

            bankMode = false;
            showReceipt = false;
            PayersReceiptText = null;
            PayeesReceiptText = null;
        }

        private void OnBaxiJsonReceived(object sender, JsonReceivedArgs args)
        {
            // The incoming JSON is parsed into an ExpandoObject; OnPinByPass fires only when a
            // top-level "confirm" object has id 1, the same id AllowPinByPass sends in its reply.
            dynamic obj = JsonConvert.DeserializeObject<ExpandoObject>(args.JsonString, new ExpandoObjectConverter());
            if (obj != null && ((IDictionary<string, object>)obj).ContainsKey("confirm") && obj.confirm != null && obj.confirm.id == 1)
            {
                if (OnPinByPass != null)
                    OnPinByPass();
            }
        }
        private void OnBaxiDisplayText(object sender, DisplayTextEventArgs args)
        {
            if (OnLogMessage != null)
                OnLogMessage(args.DisplayText.Trim(), true);
        }

        private void OnBaxiPrintText(object sender, PrintTextEventArgs args)
        {
            // Appending to a null string yields just the new text, so the first event starts the
            // payer receipt.
            if (PayersReceiptText == null)
            {
                PayersReceiptText += args.PrintText;
            }
            else
            {
                PayeesReceiptText += args.PrintText;
            }
        }

        private void OnBaxiError(object sender, BaxiErrorEventArgs args)
        {
            log.Error("OnBaxiError " + args.ErrorCode + ":" + args.ErrorString);
            if (OnLogMessage != null)
                OnLogMessage(args.ErrorString, false);
        }

        public void Send(TransactionMessage message)
        {
            // Only the digits of the amount are kept, e.g. "12.50" becomes 1250 and "1,000.00"
            // becomes 100000; a value with no digits, or one beyond int range, makes int.Parse
            // throw.
            int amount = int.Parse(new string(message.Amount.Where(c => Char.IsNumber(c)).ToArray()));
            // In test mode a fake receipt and a fake successful result with a random reference are
            // pushed through the normal handlers, so OnPayment fires as for a real purchase while
            // the terminal is never opened or called.
            if (message.Test == true)
            {
                if (OnLogMessage != null)
                    OnLogMessage("Loopback test " + message.Amount + " " + message.Currency);

                var rnd = new Random();
                var STAN = rnd.Next(100000, 999999).ToString();
                // Next(0, 4) yields 0 to 3, one index into each four-entry array.
                var cardIndex = rnd.Next(0, 4);
                var cardNames = new string[] { "Visa Debit", "VISA Credit", "MasterCard Credit", "MasterCard Credit" };
                var cardAIDs = new string[] { "A000000003101002", "A000000003101001", "A00000000410101213", "A00000000410101215" };

                var paymentReceipt = new PrintTextEventArgs();
                paymentReceipt.PrintText = "Pääte: 72144201-721442/ 345849\n";
                paymentReceipt.PrintText += DateTime.Now.ToString("dd / MM / yyyy HH:mm") + "           Erä: 618\n";
                paymentReceipt.PrintText += cardNames[cardIndex] + "  ************7890 - 4\n";
                paymentReceipt.PrintText += "AID: " + cardAIDs[cardIndex] + " TSI: E800\n";
                paymentReceipt.PrintText += "ATC: 00837               AED: 170101\n";
                paymentReceipt.PrintText += "Ref: " + STAN + " IB1 TVR:0880000000\n";
                paymentReceipt.PrintText += "Resp: 23\n";
                paymentReceipt.PrintText += "OSTO " + message.Currency + " " + message.Amount + "\n\f";
                OnBaxiPrintText(this, paymentReceipt);

                var cardData = new LocalModeEventArgs();
                cardData.Result = 0;
                cardData.AccumulatorUpdate = 0x20;
                cardData.IssuerId = 3;
                cardData.CardIssuerName = cardNames[cardIndex];
                cardData.AID = cardAIDs[cardIndex];
                cardData.TruncatedPan = "123456******7890";
                cardData.Timestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                cardData.VerificationMethod = 0;
                cardData.SessionNumber = rnd.Next(100, 999).ToString();
                cardData.StanAuth = STAN;
                cardData.TotalAmount = amount;

                OnBaxiLocalMode(this, cardData);

                return;
            }

            TransferAmountArgs data = new TransferAmountArgs();

            data.OperID = "0000";
            data.Amount1 = amount;

            // Type "2" sets Type1 to '2' and attaches optional data carrying the transaction ID;
            // any other value sends '0' with empty optional data.
            if (message.TransactionType == "2")
            {
                data.Type1 = (byte)'2';
            }
            else
            {
                data.Type1 = (byte)'0';
            }
            data.Amount2 = 0;
            data.Type2 = (byte)'0';
            data.Amount3 = 0;
            data.Type3 = (byte)'0';

            data.HostData = "";
            data.ArticleDetails = "";
            data.PaymentConditionCode = "";
            data.AuthCode = "";
            
            if (message.TransactionType == "2")
            {
                // Serialised by ToJson as nested "od", "nets", "ch13", "ta" and "o" objects, each
                // with its own "ver", ending in "txnref"; a null TransactionID is dropped by the
                // null-ignoring settings.
                dynamic TLD = new ExpandoObject();
                TLD.od = new ExpandoObject();
                TLD.od.ver = "1.01";
                TLD.od.nets = new ExpandoObject();
                TLD.od.nets.ver = "1.00";
                TLD.od.nets.ch13 = new ExpandoObject();
                TLD.od.nets.ch13.ver = "1.00";
                TLD.od.nets.ch13.ta = new ExpandoObject();
                TLD.od.nets.ch13.ta.ver = "1.00";
                TLD.od.nets.ch13.ta.o = new ExpandoObject();
                TLD.od.nets.ch13.ta.o.ver = "1.00";
                TLD.od.nets.ch13.ta.o.txnref = message.TransactionID;

                data.OptionalData = this.ToJson(TLD);
            }
            else
            {
                data.OptionalData = "";
            }

            // Bank mode starts only if the control accepted the request; the result then arrives
            // later through OnBaxiLocalMode.
            bankMode = CheckMethodRejected(BaxiCtrl.TransferAmount(data));
        }

        public void Abort()
        {
            // The outcome is only logged and reported; no state is changed here.
            CheckMethodRejected(BaxiCtrl.Administration(new AdministrationArgs(12594, "0000")));
        }

        public void AllowPinByPass(bool allow)
        {
            // Produces {"confirm":{"ver":"1.00","id":1,"allow":1}}, with allow 0 when refused, as
            // the reply to the terminal's confirm request.
            dynamic confirm = new ExpandoObject();
            confirm.confirm = new ExpandoObject();
            confirm.confirm.ver = "1.00";
            confirm.confirm.id = 1;
            confirm.confirm.allow = allow ? 1 : 0;

            SendJsonArgs data = new SendJsonArgs(this.ToJson(confirm));

            CheckMethodRejected(BaxiCtrl.SendJson(data));
        }

        public void GetLatestReceipt()
        {
            // The receipt flag follows whether the command was accepted, so the later
            // administrative result shows the receipts only for accepted commands.
            showReceipt = CheckMethodRejected(BaxiCtrl.Administration(new AdministrationArgs(12604, "0000")));
        }

        public void EndOfDay()
        {
            showReceipt = CheckMethodRejected(BaxiCtrl.Administration(new AdministrationArgs(12592, "0000")));
        }

        public void UpdateSoftware()
        {
            showReceipt = CheckMethodRejected(BaxiCtrl.Administration(new AdministrationArgs(12606, "0000")));
        }

        public void UpdateDataset()
        {
            showReceipt = CheckMethodRejected(BaxiCtrl.Administration(new AdministrationArgs(12607, "0000")));
        }

        public void GetCardInfo()
        {
            // The reply arrives through OnBaxiJsonReceived, which reacts only to confirm messages.
            SendJsonArgs data = new SendJsonArgs("{\n \"cardinfo\": {\n \"ver\": \"1.00\",\n \"alltags\": \"?\"\n }\n}");

            CheckMethodRejected(BaxiCtrl.SendJson(data));
        }

        public void SetLanguage(string langID)
        {
            SendTldArgs data = new SendTldArgs();
            data.TldType = "CMD";
            // The bytes are "1014", unit separator, "0002", unit separator, the language ID and a
            // record separator; ASCII encoding replaces any non-ASCII character in langID with
            // '?'.
            data.TldField = Encoding.ASCII.GetBytes("1014" + ASCII_UNIT_SEPARATOR + "0002" + ASCII_UNIT_SEPARATOR + langID + ASCII_RECORD_SEPARATOR);

            CheckMethodRejected(BaxiCtrl.SendTLD(data));
        }

        public void Open()
        {
            // Open is called only when the control is not already open, and OnOpen fires only when
            // that call is accepted.
            if (!BaxiCtrl.IsOpen() && CheckMethodRejected(BaxiCtrl.Open()))
            {
                log.Info("Terminal Connected");
                if (OnOpen != null) OnOpen();
            }
        }

        public bool IsOpen()
        {
            return BaxiCtrl.IsOpen();
        }
        public bool IsBankMode()
        {
            // Both conditions are needed because bankMode is not cleared when the terminal is
            // closed.
            return BaxiCtrl.IsOpen() && bankMode;
        }

        public void Close()
        {
            BaxiCtrl.Close();
            log.Info("Terminal Disconnected");
            if (OnClose != null) OnClose();
        }

        /// <summary>
        /// Replaces the disposed control with null so that a later call builds a fresh, configured
        /// one.
        /// </summary>
        internal void Dispose()
        {
            BaxiCtrl.Dispose();
            BaxiCtrl = null;
            log.Info("Terminal Disconnected");
            if (OnClose != null) OnClose();
        }

        /// <summary>
        /// Returns false only when the result is not 1 and the control reports a non-zero reject
        /// code; for example a result of 0 with reject code 0 still counts as accepted.
        /// </summary>
        private bool CheckMethodRejected(int result)
        {
            if (result != 1 && BaxiCtrl.MethodRejectCode != 0)
            {
                log.Error(BaxiCtrl.MethodRejectCode + ": " + BaxiCtrl.MethodRejectInfo);
                if (OnLogMessage != null)
                    OnLogMessage(BaxiCtrl.MethodRejectCode + ": " + BaxiCtrl.MethodRejectInfo, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compact JSON that omits null members; used both for log text and for the JSON requests
        /// sent to the terminal.
        /// </summary>
        private string ToJson(object data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                }
            );
        }

        public string GetDeviceName()
        {
            return Baxi.DeviceName;
        }
    }
}
