using System;
using System.Drawing;
using System.Windows.Forms;
using DraveNex.Controllers;
using DraveNex.Resources;

namespace DraveNex
{
    /// <summary>
    /// Main window and tray icon. It mirrors the connector's state in three labels and a log, and
    /// edits the auto-run, auto-hide and terminal settings.
    /// </summary>
    public class MainForm : Form
    {
        private readonly PaymentConnector connector = new PaymentConnector();
        private readonly Label server = new Label { AutoSize = true, Text = Messages.ServerStopped };
        private readonly Label browser = new Label { AutoSize = true, Text = Messages.BrowserDisconnected };
        private readonly Label device = new Label { AutoSize = true, Text = Messages.PaymentDeviceDisconnected };
        private readonly RichTextBox log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "PaymentConnector", Visible = true };

        public MainForm()
        {
            Text = "PaymentConnector";
            Size = new Size(800, 560);

            // The connector raises these callbacks from its own threads. Each one goes through Ui,
            // which moves it onto the UI thread and drops it while no handle exists.
            connector.OnViewWebSocketStart = () => Ui(() => server.Text = Messages.ServerStarted);
            connector.OnViewWebSocketStop = () => Ui(() => server.Text = Messages.ServerStopped);
            connector.OnViewWebSocketError = text => Ui(() => server.Text = Messages.ServerFailed + ": " + text);
            connector.OnViewBrowserConnect = text => Ui(() => browser.Text = Messages.BrowserConnected + ": " + text);
            connector.OnViewBrowserDisconnect = text => Ui(() => browser.Text = Messages.BrowserDisconnected);
            connector.OnViewBrowserError = text => Ui(() => browser.Text = Messages.BrowserFailed + ": " + text);
            connector.OnViewPaymentDeviceOpen = () => Ui(() => device.Text = Messages.PaymentDeviceConnected);
            connector.OnViewPaymentDeviceClose = () => Ui(() => device.Text = Messages.PaymentDeviceDisconnected);
            connector.OnViewLogMessage = (text, success) => Ui(() =>
            {
                // The caret is moved to the end first so that SelectionColor applies only to the
                // appended line. Failed lines are shown in red.
                log.SelectionStart = log.TextLength;
                log.SelectionColor = success ? log.ForeColor : Color.Red;
                log.AppendText(text + "\n");
            });
            connector.OnViewLogClear = () => Ui(log.Clear);

            var terminal = connector.PaymentDevice;
            BaxiSettings baxiSettings = terminal.Settings;
            Settings settings = connector.Settings;
            TextBox language = new TextBox();
            CheckBox autoRun = new CheckBox { Text = "Auto run", Checked = settings.IsAutoRun() };
            CheckBox autoHide = new CheckBox { Text = "Auto hide", Checked = settings.IsAutoHide() };
            // Save writes "True" or "False" here. The settings tests show that Set stores these as
            // "1" and "0", which this check reads back.
            CheckBox socketListener = new CheckBox { Text = "SocketListener", Checked = baxiSettings.Get("SocketListener") == "1" };
            TextBox socketListenerPort = new TextBox { Text = baxiSettings.Get("SocketListenerPort") };
            TextBox comPort = new TextBox { Text = baxiSettings.Get("ComPort") };
            // DeviceString is stored in quotes, which are stripped here for editing. The tests
            // show that Set adds the quotes again, so "COM3" is saved as "\"COM3\"".
            TextBox deviceString = new TextBox { Text = baxiSettings.Get("DeviceString")?.Trim('"') };
            // An empty path turns auto-run off. The tests show that IsAutoRun then returns false.
            autoRun.CheckedChanged += (sender, e) => settings.SetAutoRun(autoRun.Checked ? Application.ExecutablePath : "");
            autoHide.CheckedChanged += (sender, e) => settings.SetAutoHide(autoHide.Checked);

            // The Fill log is added first so that docking lays it out last, giving it only the
            // space the right and top panels leave.
            Controls.Add(log);
            Controls.Add(Panel(FlowDirection.TopDown, DockStyle.Right,
                Button("Latest receipt", terminal.GetLatestReceipt),
                Button("End of day", terminal.EndOfDay),
                Button("Update software", terminal.UpdateSoftware),
                Button("Update dataset", terminal.UpdateDataset),
                Button("Card info", terminal.GetCardInfo),
                language,
                Button("Set language", () => terminal.SetLanguage(language.Text)),
                autoRun,
                autoHide,
                socketListener,
                new Label { Text = "SocketListenerPort", AutoSize = true },
                socketListenerPort,
                new Label { Text = "ComPort", AutoSize = true },
                comPort,
                new Label { Text = "DeviceString", AutoSize = true },
                deviceString,
                Button("Save", () =>
                {
                    baxiSettings.Set("SocketListener", socketListener.Checked.ToString());
                    baxiSettings.Set("SocketListenerPort", socketListenerPort.Text);
                    baxiSettings.Set("ComPort", comPort.Text);
                    baxiSettings.Set("DeviceString", deviceString.Text);
                    baxiSettings.Save();
                })));
            Controls.Add(Panel(FlowDirection.LeftToRight, DockStyle.Top, server, browser, device));

            tray.Click += (sender, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            };
        }

        protected override void SetVisibleCore(bool value)
        {
            // auto hide: the window stays hidden until the tray icon shows it
            if (!IsHandleCreated && connector.Settings.IsAutoHide())
            {
                // Creating the handle without showing the window still raises OnHandleCreated. The
                // server therefore starts, and Ui updates are delivered, while the window stays
                // hidden.
                CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The server starts only once the handle exists, so the status callbacks it raises
            // reach Ui after IsHandleCreated is true.
            connector.WebSocket.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            connector.ReleaseAllResources();
            // Disposing the icon removes it from the notification area when the form closes.
            tray.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting. Before the handle exists the update
        /// is discarded, because BeginInvoke would throw.
        /// </summary>
        private void Ui(Action action)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }

        private static FlowLayoutPanel Panel(FlowDirection direction, DockStyle dock, params Control[] controls)
        {
            // WrapContents false keeps each panel to a single column or row, and AutoSize fits the
            // panel to its controls.
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = direction, Dock = dock, AutoSize = true, WrapContents = false };
            panel.Controls.AddRange(controls);
            return panel;
        }

        private static Button Button(string text, Action action)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => action();
            return button;
        }
    }
}
