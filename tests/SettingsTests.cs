using System.IO;
using System.Linq;
using DraveNex.Controllers;
using InstallerAction;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AutoRunAndAutoHideAreKeptInTheRegistry()
        {
            // Windows always has this key; a new Mono registry does not
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();
            Settings settings = new Settings();

            // The values are read back after Close, which shows they are kept in the registry and
            // not only on the open key.
            settings.SetAutoRun(@"C:\dravenex\PaymentConnector.exe");
            settings.SetAutoHide(true);
            settings.Close();
            Assert.True(settings.IsAutoRun());
            Assert.True(settings.IsAutoHide());

            // An empty path removes auto-run.
            settings.SetAutoRun("");
            settings.SetAutoHide(false);
            Assert.False(settings.IsAutoRun());
            Assert.False(settings.IsAutoHide());
            settings.Close();
        }

        [Fact]
        public void BaxiSettingsAreWrittenInTheirSections()
        {
            // Starting from the default file means every run writes the same sections.
            File.Copy("baxi.default.ini", "baxi.ini", true);
            BaxiSettings settings = new BaxiSettings();
            settings.Set("SocketListener", "True");
            settings.Set("SocketListenerPort", "7000");
            settings.Set("ComPort", "");
            settings.Set("DeviceString", "COM3");
            settings.Save();
            settings.Close();

            // "True" is stored as "1", an empty ComPort as "0", and DeviceString in quotes. Get
            // still answers after Close.
            Assert.Equal("1", settings.Get("SocketListener"));
            Assert.Equal("\"COM3\"", settings.Get("DeviceString"));
            string[] lines = File.ReadAllLines("baxi.ini").Where(line => line != "").ToArray();
            Assert.Equal(new[] { "[TCPIPSERVER]", "SocketListener=1", "SocketListenerPort=7000", "[TERMINAL]", "ComPort=0", "DeviceString=\"COM3\"" }, lines);

            // Set alone changes what Get returns, without Save.
            settings.Set("SocketListener", "False");
            Assert.Equal("0", settings.Get("SocketListener"));
        }

        [Fact]
        public void InstallerTurnsOnIntranetAutoDetect()
        {
            const string zoneMap = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap";
            // The installer expects this key to exist, which a new Mono registry does not provide.
            Registry.LocalMachine.CreateSubKey(zoneMap).Close();

            new InstallerPathAction().AutoDetectIntranet();

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(zoneMap))
            {
                // The value is written as an integer 1, not a string.
                Assert.Equal(1, key.GetValue("AutoDetect"));
            }
        }
    }
}
