using System;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Threading;
using DraveNex.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shared by every test in PaymentConnectorTests: one connector and one listening server per
    /// test class. The events are AutoResetEvents, so each Set satisfies a single wait.
    /// </summary>
    public class ConnectorFixture : IDisposable
    {
        public readonly PaymentConnector Connector = new PaymentConnector();
        public readonly AutoResetEvent Started = new AutoResetEvent(false);
        public readonly AutoResetEvent Stopped = new AutoResetEvent(false);
        public readonly AutoResetEvent Disconnected = new AutoResetEvent(false);
        /// <summary>
        /// Connect texts queue up so that a test can take the one its own browser caused.
        /// </summary>
        public readonly BlockingCollection<string> Connected = new BlockingCollection<string>();

        public ConnectorFixture()
        {
            Connector.OnViewWebSocketStart = () => Started.Set();
            Connector.OnViewWebSocketStop = () => Stopped.Set();
            Connector.OnViewBrowserConnect = text => Connected.Add(text);
            Connector.OnViewBrowserDisconnect = text => Disconnected.Set();
            Connector.WebSocket.Start();

            // the server checks each send with a ping answered within a second, which the first browser
            // of a process may miss under Mono while all is compiled: one browser comes and goes first
            new Browser(Disconnected).Dispose();
            // Drains the warm-up browser's connect text so Connected holds only later ones.
            // Closing the terminal that this browser opened gives each test a closed start.
            Connected.TryTake(out string warmUp, 5000);
            Connector.PaymentDevice.Close();
        }

        public void Dispose()
        {
            Connector.ReleaseAllResources();
        }
    }

    // A browser of the shop's web page, on the connector's secure WebSocket.
    public class Browser : IDisposable
    {
        private readonly WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket("wss://localhost:8443/");
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();
        private readonly AutoResetEvent disconnected;

        public Browser(AutoResetEvent disconnected)
        {
            this.disconnected = disconnected;
            socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            // Any server certificate is accepted, so these tests do not depend on the connector's
            // certificate chain.
            socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            socket.OnMessage += (sender, e) => received.Add(JObject.Parse(e.Data));
            socket.Connect();
        }

        public JObject Next(string action)
        {
            // Waits up to ten seconds. Each call takes the oldest message, so the expected actions
            // must be named in the order they arrive.
            Assert.True(received.TryTake(out JObject message, 10000), "no message, expected " + action);
            Assert.Equal(action, (string)message["action"]);
            return message;
        }

        public bool Nothing(int milliseconds)
        {
            // True when nothing arrives within the time. A message taken here is lost to later
            // Next calls.
            return !received.TryTake(out JObject message, milliseconds);
        }

        /// <summary>
        /// Type and amount may be null, as in an abort. The amount is a decimal string such as
        /// "12.50".
        /// </summary>
        public void Pay(string action, string transactionType, string amount, bool test = false)
        {
            socket.Send(JsonConvert.SerializeObject(new
            {
                action,
                message = new { transactionType, amount, currency = "EUR", transactionID = "123456", test }
            }));
        }

        public void Dispose()
        {
            socket.Close();
            // Passing null skips the wait, for a browser the connector refused and so never
            // reports as disconnected.
            Assert.True(disconnected == null || disconnected.WaitOne(5000), "the connector saw no disconnect");
        }
    }

    public class PaymentConnectorTests : IClassFixture<ConnectorFixture>
    {
        private readonly ConnectorFixture fixture;
        private readonly PaymentConnector connector;

        public PaymentConnectorTests(ConnectorFixture fixture)
        {
            this.fixture = fixture;
            connector = fixture.Connector;
        }

        /// <summary>
        /// Every connection first brings a transaction status and the device message, which are
        /// taken here. On failure the browser is closed so that the next test is not refused as a
        /// second connection.
        /// </summary>
        private Browser Connect()
        {
            Browser browser = new Browser(fixture.Disconnected);
            try
            {
                browser.Next("transaction");
                browser.Next("device");
            }
            catch
            {
                browser.Dispose();
                throw;
            }
            return browser;
        }

        [Fact]
        public void ServerStopsAndStartsAgain()
        {
            // The start signal may already have been taken by an earlier wait, so a listener that
            // is running also counts.
            Assert.True(fixture.Started.WaitOne(5000) || connector.WebSocket.IsListening());
            connector.WebSocket.Stop();
            Assert.True(fixture.Stopped.WaitOne(5000));
            Assert.False(connector.WebSocket.IsListening());
            connector.WebSocket.Start();
            Assert.True(fixture.Started.WaitOne(5000));
            Assert.True(connector.WebSocket.IsListening());
        }

        [Fact]
        public void BrowserOpensTheTerminalAndASecondBrowserIsRefused()
        {
            using (Browser browser = new Browser(fixture.Disconnected))
            {
                Assert.True((bool)browser.Next("transaction")["status"]);
                JObject device = browser.Next("device");
                Assert.Equal("Payment device: Nets Baxi", (string)device["message"]);
                // The device JSON announces that payments can be aborted.
                Assert.True((bool)JObject.Parse((string)device["json"])["abort"]);
                Assert.True(fixture.Connected.TryTake(out string text, 5000));
                Assert.Equal("Payment device: Nets Baxi", text);
                Assert.True(connector.PaymentDevice.IsOpen());

                using (Browser second = new Browser(null))
                {
                    // Only one browser is served. A second one gets a failed "open" and no device
                    // message.
                    JObject refused = second.Next("open");
                    Assert.False((bool)refused["status"]);
                    Assert.Equal("Too many connections", (string)refused["message"]);
                }
            }
        }

        [Fact]
        public void LoopbackTestIsApproved()
        {
            using (Browser browser = Connect())
            {
                // With test set, the connector answers without the terminal and still saves a
                // receipt, so 12.50 becomes TotalAmount 1250.
                browser.Pay("message", "0", "12.50", test: true);
                Assert.Equal("Loopback test 12.50 EUR", (string)browser.Next("message")["message"]);
                JObject save = browser.Next("save");
                Assert.True((bool)save["status"]);
                JObject deviceData = JObject.Parse((string)JObject.Parse((string)save["json"])["deviceData"]);
                Assert.Equal("1250", (string)deviceData["TotalAmount"]);
                Assert.Contains("OSTO EUR 12.50", (string)deviceData["PayersReceiptText"]);
            }
        }

        [Theory]
        [InlineData("0", "Purchase 12.50 EUR", "Type 0 Amount 1250")]
        [InlineData("2", "Reversal 12.50 EUR", "Type 2 Amount 1250")]
        public void TerminalPaymentIsApproved(string transactionType, string text, string receipt)
        {
            using (Browser browser = Connect())
            {
                browser.Pay("message", transactionType, "12.50");
                Assert.Equal(text, (string)browser.Next("message")["message"]);
                // A terminal payment first offers the browser an abort. The save follows when the
                // stub answers, after about three seconds.
                browser.Next("abort");
                JObject save = browser.Next("save");
                Assert.True((bool)save["status"]);
                JObject json = JObject.Parse((string)save["json"]);
                Assert.Equal("Nets Baxi", (string)json["deviceName"]);
                JObject deviceData = JObject.Parse((string)json["deviceData"]);
                Assert.Equal("1250", (string)deviceData["TotalAmount"]);
                Assert.Contains(receipt, (string)deviceData["PayersReceiptText"]);
            }
        }

        [Fact]
        public void AbortIsSavedAsRejected()
        {
            using (Browser browser = Connect())
            {
                browser.Pay("message", "0", "100");
                browser.Next("message");
                browser.Next("abort");
                // An abort needs no transaction fields. The payment is then saved with status
                // false, carrying a code and a reason.
                browser.Pay("abort", null, null);
                JObject save = browser.Next("save");
                Assert.False((bool)save["status"]);
                JObject json = JObject.Parse((string)save["json"]);
                Assert.NotNull((string)json["code"]);
                Assert.NotNull((string)json["reason"]);
            }
        }

        [Fact]
        public void BrowserLeavingDuringPaymentAbortsIt()
        {
            ManualResetEvent rejected = new ManualResetEvent(false);
            // The device's own rejection event is watched because no browser remains to receive a
            // save.
            DraveNex.Controllers.Baxi.OnDynamicEvent onRejected = data => rejected.Set();
            connector.PaymentDevice.OnRejected += onRejected;
            try
            {
                using (Browser browser = Connect())
                {
                    browser.Pay("message", "0", "100");
                    browser.Next("message");
                    browser.Next("abort");
                }
                Assert.True(rejected.WaitOne(5000));
            }
            finally
            {
                connector.PaymentDevice.OnRejected -= onRejected;
            }
        }

        [Fact]
        public void MessageWithEmptyActionIsIgnored()
        {
            using (Browser browser = Connect())
            {
                // A message with an empty action gets no reply within half a second. The next
                // message shows the connection still works.
                browser.Pay("", "0", "1", test: true);
                Assert.True(browser.Nothing(500));
                browser.Pay("message", "0", "2", test: true);
                Assert.Equal("Loopback test 2 EUR", (string)browser.Next("message")["message"]);
            }
        }

        [Fact]
        public void LatestReceiptIsShownInTheLogAndRefusedWhileTheTerminalIsClosed()
        {
            BlockingCollection<string> log = new BlockingCollection<string>();
            // These callbacks replace the shared connector's log handlers and stay set for later
            // tests.
            connector.OnViewLogClear = () => log.Add("clear");
            connector.OnViewLogMessage = (text, success) => log.Add(success + " " + text);

            connector.PaymentDevice.Open();
            connector.PaymentDevice.GetLatestReceipt();
            Assert.True(log.TryTake(out string line, 5000));
            Assert.Equal("clear", line);
            Assert.True(log.TryTake(out line, 5000));
            // The log is cleared first, then the stub's printout of the administration call is
            // logged as a success.
            Assert.Equal("True Administration 12604 Operator 0000", line);

            connector.PaymentDevice.Close();
            connector.PaymentDevice.EndOfDay();
            Assert.True(log.TryTake(out line, 5000));
            // With the terminal closed, the call is refused: one failed line that starts with the
            // reject code, and no clear.
            Assert.StartsWith("False 1: ", line);
            Assert.False(log.TryTake(out line, 500));
        }
    }
}
