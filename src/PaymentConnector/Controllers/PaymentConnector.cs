/*
 * Connects a browser, reached over a WebSocket, to a card payment device, relaying events in both
 * directions and reporting status to a view through public delegate fields. Settings, WebSocket
 * and PaymentDevice are each created on first read, and the WebSocket and PaymentDevice getters
 * attach this class's handlers at that moment, so events flow only after those properties have
 * been read. Browser actions drive the device (send a transaction, allow PIN bypass, abort).
 * Device outcomes go back to the browser as "save", "message", "device" or "PinByPass" sends.
 * ReleaseAllResources shuts down only the objects that were actually created.
 */
using log4net;
using DraveNex.Models;
using System.Dynamic;

namespace DraveNex.Controllers
{
    public class PaymentConnector
    {
        private Settings _Settings;
        private WebSocket _WebSocket;
        private Baxi _PaymentDevice;

        /// <summary>
        /// Callbacks for the view; every call site uses ?.Invoke, so any of them may be left
        /// unassigned.
        /// </summary>
        public delegate void OnEvent();
        public delegate void OnTextEvent(string text);
        public delegate void OnTextSuccessEvent(string text, bool success = true);
        public OnEvent OnViewWebSocketStart;
        public OnEvent OnViewWebSocketStop;
        public OnTextEvent OnViewWebSocketError;
        public OnTextEvent OnViewBrowserConnect;
        public OnTextEvent OnViewBrowserDisconnect;
        public OnTextEvent OnViewBrowserError;
        public OnEvent OnViewPaymentDeviceOpen;
        public OnEvent OnViewPaymentDeviceClose;
        public OnTextSuccessEvent OnViewLogMessage;
        public OnEvent OnViewLogClear;

        public Settings Settings
        {
            get
            {
                if (_Settings == null)
                {
                    _Settings = new Settings();
                }
                return _Settings;
            }
        }

        public WebSocket WebSocket
        {
            get
            {
                // The null check means the event handlers below are attached only once per
                // connector.
                if (_WebSocket == null)
                {
                    _WebSocket = new WebSocket();
                    _WebSocket.OnWebSocketStart += () =>
                    {
                        OnViewWebSocketStart?.Invoke();
                    };
                    _WebSocket.OnWebSocketStop += () =>
                    {
                        OnViewWebSocketStop?.Invoke();
                    };
                    _WebSocket.OnWebSocketError += (string text) =>
                    {
                        OnViewWebSocketError?.Invoke(text);
                    };
                    _WebSocket.OnBrowserConnect += OnBrowserConnect;
                    _WebSocket.OnBrowserDisconnect += OnBrowserDisconnect;
                    _WebSocket.OnBrowserError += (string text) =>
                    {
                        OnViewBrowserError?.Invoke(text);
                    };
                    _WebSocket.OnBrowserMessage += OnBrowserMessage;
                }
                return _WebSocket;
            }
        }

        public Baxi PaymentDevice
        {
            get
            {
                if (_PaymentDevice == null)
                {
                    _PaymentDevice = new Baxi();
                    _PaymentDevice.OnOpen += OnPaymentDeviceOpen;
                    _PaymentDevice.OnClose += OnPaymentDeviceClose;
                    _PaymentDevice.OnPayment += OnPaymentDevicePayment;
                    _PaymentDevice.OnRejected += OnPaymentDeviceRejected;
                    _PaymentDevice.OnPinByPass += OnPaymentDevicePinByPass;
                    _PaymentDevice.OnLogMessage += OnLogMessage;
                    _PaymentDevice.OnLogClear += OnLogClear;
                }
                return _PaymentDevice;
            }
        }

        /// <summary>
        /// The device is opened first if needed, so the later GetDeviceName call runs against an
        /// opened device. The browser then gets an empty "transaction" message and a "device"
        /// message carrying the device name with an abort flag set to true.
        /// </summary>
        private void OnBrowserConnect()
        {
            if (!PaymentDevice.IsOpen())
            {
                PaymentDevice.Open();
            }
            this.WebSocket.Send("transaction", "", true);
            string message = Resources.Messages.PaymentDevice + ": " + PaymentDevice.GetDeviceName();
            dynamic parameters = new ExpandoObject();
            parameters.abort = true;
            this.WebSocket.Send("device", message, true, parameters);
            OnViewBrowserConnect?.Invoke(message);
        }
        private void OnBrowserDisconnect(string text)
        {
            // Leaving the browser aborts the device only while it is in bank mode. Otherwise the
            // device is left as it is.
            if (PaymentDevice.IsBankMode())
            {
                PaymentDevice.Abort();
            }
            OnViewBrowserDisconnect?.Invoke(text);
        }

        private void OnBrowserMessage(string action, TransactionMessage message)
        {
            // Actions other than the three below are ignored.
            switch(action)
            {
                case "message":
                    // A TransactionType of "2" is labelled as a reversal, and any other value as a
                    // purchase. For example, type "2", Amount 150 and Currency "EUR" give the
                    // Reversal text followed by " 150 EUR".
                    string text = (message.TransactionType == "2" ? Resources.Messages.Reversal : Resources.Messages.Purchase) + " " + message.Amount + " " + message.Currency;
                    OnViewLogMessage?.Invoke(text);
                    PaymentDevice.Send(message);
                    // The device is checked after Send. In bank mode, the same text is echoed to
                    // the browser and followed by an "abort" message.
                    if(PaymentDevice.IsBankMode())
                    {
                        this.WebSocket.Send("message", text);
                        this.WebSocket.Send("abort");
                    }
                    break;
                case "PinByPass":
                    PaymentDevice.AllowPinByPass(true);
                    break;
                case "abort":
                    PaymentDevice.Abort();
                    break;
            }
        }

        private void OnPaymentDeviceOpen()
        {
            OnViewPaymentDeviceOpen?.Invoke();
        }
        private void OnPaymentDeviceClose()
        {
            // The browser is told about the disconnect before the view is notified.
            this.WebSocket.Send("device", Resources.Messages.PaymentDeviceDisconnected);
            OnViewPaymentDeviceClose?.Invoke();
        }
        private void OnPaymentDevicePinByPass()
        {
            this.WebSocket.Send("PinByPass");
        }
        /// <summary>
        /// A completed payment is sent as a successful "save". Its parameters hold the device name
        /// and the device data serialized to a JSON string.
        /// </summary>
        private void OnPaymentDevicePayment(dynamic data)
        {
            dynamic parameters = new ExpandoObject();
            parameters.deviceName = PaymentDevice.GetDeviceName();
            parameters.deviceData = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            this.WebSocket.Send("save", "", true, parameters);
        }

        private void OnPaymentDeviceRejected(dynamic data)
        {
            // A rejection reuses the "save" action with success false and passes the device data
            // through as the parameters, unserialized.
            this.WebSocket.Send("save", "", false, data);
        }

        /// <summary>
        /// Each device log line is sent both to the browser and to the view, with the same success
        /// flag.
        /// </summary>
        private void OnLogMessage(string text, bool success = true)
        {
            this.WebSocket.Send("message", text, success);
            OnViewLogMessage?.Invoke(text, success);
        }

        private void OnLogClear()
        {
            OnViewLogClear?.Invoke();
        }

        public void ReleaseAllResources()
        {
            // The backing fields are checked instead of the properties, so releasing never creates
            // an object just to close it.
            if(_PaymentDevice != null)
            {
                _PaymentDevice.Close();
            }
            if(_WebSocket != null)
            {
                _WebSocket.Stop();
            }
            if (_Settings != null)
            {
                _Settings.Close();
            }
        }
    }
}
