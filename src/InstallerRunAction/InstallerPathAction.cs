/*
 * Runs extra setup after the install commits and cleanup before uninstall. After commit it moves a
 * default ini into place, adds an embedded root certificate, adds and enables an inbound firewall
 * rule for the executable, exempts a browser package from loopback isolation and turns on intranet
 * auto-detection, then launches the executable. The setup steps share one try, so an exception
 * from a step that does not catch its own skips the remaining steps. The launch has its own try
 * and still runs. Before uninstall, the firewall rule named by appName is removed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using System.Security.Principal;
using NetFwTypeLib;
using System.Security.Cryptography.X509Certificates;
using Installer.Resources;

namespace InstallerAction
{
    [RunInstaller(true)]
    public partial class InstallerPathAction : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Absolute path used as the firewall rule's ApplicationName, the Run value data and the
        /// program launched in OnCommitted.
        /// </summary>
        public static readonly string exeName = @"C:\dravenex\PaymentConnector.exe";
        /// <summary>
        /// Firewall rule name and Run value name; EnableFirewallInBound and DeleteFirewallRule find
        /// the rule by this same string.
        /// </summary>
        public static readonly string appName = @"PaymentConnector";

        protected override void OnCommitted(System.Collections.IDictionary savedState)
        {
            base.OnCommitted(savedState);

            // do additional work
            try
            {                    
                // install baxi settings
                InstallBaxiSettings();

                // install firefox certificate
                InstallCertificate();

                // add firewall rule
                AddFirewallRule();

                // enable firewall
                EnableFirewallInBound();

                // add edge loopback
                AllowEdgeLoopback();
                
                // auto detect intranet
                AutoDetectIntranet();
            }
            catch (Exception ex)
            {
                // Only InstallBaxiSettings, InstallCertificate and AutoDetectIntranet let
                // exceptions reach here; the other steps catch their own and let the sequence
                // continue.
                MessageBox.Show(ex.Message);
            }

            // Kept in a separate try so the application still starts when a setup step failed.
            try
            {
                // run application
                Process.Start(exeName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Only the firewall rule is undone here; the certificate, registry values and loopback
        /// exemption stay in place.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            // remove firewall rule
            DeleteFirewallRule();
        }

        private void SetCurrentUserAutoStart()
        {
            // Turns the USERNAME environment variable into a SID string that names the user's hive
            // under HKEY_USERS; Translate throws if the name cannot be mapped.
            String currentUser = new NTAccount(Environment.GetEnvironmentVariable("USERNAME")).Translate(typeof(SecurityIdentifier)).ToString();
            // OpenSubKey returns null when the hive is not loaded or the key is missing, and then
            // nothing is written.
            RegistryKey rk = Registry.Users.OpenSubKey(currentUser + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            //because we need administrator privileges
            if (rk != null)
            {
                rk.SetValue(appName, exeName);
                rk.Close(); //close key
            }
        }

        private void InstallBaxiSettings()
        {
            //check default config file
            String fileNameDefaultConfig = @"C:\dravenex\baxi.default.ini";
            String fileNameConfig = @"C:\dravenex\baxi.ini";

            // Moves only when the live ini is absent, so an existing configuration is never
            // overwritten on reinstall.
            if (File.Exists(fileNameDefaultConfig) && !File.Exists(fileNameConfig))
                File.Move(fileNameDefaultConfig, fileNameConfig);
        }

        private void InstallCertificate()
        {
            // The LocalMachine Root store needs administrator rights; a failure here throws and
            // skips every later setup step.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            //install firefox certificate
            store.Add(new X509Certificate2(Certificate.Public));
            store.Close();

            // CreateSubKey opens or creates the policy key; ImportEnterpriseRoots = 1 lets the
            // browser trust roots from the Windows store, including the certificate just added.
            RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Mozilla\Firefox\Certificates");
            rk.SetValue("ImportEnterpriseRoots", 1, RegistryValueKind.DWord);
            rk.Close();
        }

        private void AddFirewallRule()
        {
            try
            {
                //add firewall rule
                INetFwRule firewallRule;
                // The rule is built through the Windows Firewall COM ProgIDs. It allows inbound
                // traffic on all interface types, but only for exeName.
                firewallRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.ApplicationName = exeName;
                firewallRule.Name = appName;
                INetFwPolicy2 firewallPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallPolicy2.Rules.Add(firewallRule);
            }
            catch (Exception ex)
            {
                // The error is shown, not rethrown, so OnCommitted goes on to the next step.
                MessageBox.Show(ex.Message, "Error in adding firewall rule");
            }
        }

        public void DeleteFirewallRule()
        {
            try
            {
                INetFwPolicy2 firewallPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallPolicy2.Rules.Remove(appName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error in removing firewall rule");
            }
        }

        public void EnableFirewallInBound()
        {
            try
            {
                INetFwPolicy2 firewallPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Item throws when no rule has this name, for example after AddFirewallRule
                // failed, and the catch below reports it.
                firewallPolicy2.Rules.Item(appName).Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error in enabling firewall rule");
            }
        }


        public void AllowEdgeLoopback()
        {
            try
            {
                // Process.Start returns without waiting, so the exemption may complete after the
                // application has been launched.
                Process.Start("CheckNetIsolation.exe", @"LoopbackExempt -a -n=""Microsoft.MicrosoftEdge_8wekyb3d8bbwe""");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        public void AutoDetectIntranet()
        {
            // AutoDetect = 1 is written to the machine ZoneMap, then to the 32-bit registry view,
            // then to each user hive. A missing key is skipped.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", true);
            if (rk != null)
            {
                rk.SetValue("AutoDetect", 1, RegistryValueKind.DWord);
                rk.Close();
            }

            rk = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", true);
            if (rk != null)
            {
                rk.SetValue("AutoDetect", 1, RegistryValueKind.DWord);
                rk.Close();
            }

            RegistryKey users = Registry.Users;
            string[] subKeyNames = users.GetSubKeyNames();
            // GetSubKeyNames lists only the hives loaded now. Entries such as "_Classes" hives
            // lack this path, so OpenSubKey returns null for them and they are skipped.
            foreach (string sid in subKeyNames)
            {
                rk = users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", true);
                if (rk != null)
                {
                    rk.SetValue("AutoDetect", 1, RegistryValueKind.DWord);
                    rk.Close();
                }
            }
            users.Close();
        }

    }
}
