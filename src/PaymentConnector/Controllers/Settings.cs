using Microsoft.Win32;

namespace DraveNex.Controllers
{

    public class Settings
    {
        private static readonly string AppName = "PaymentConnector";

        private RegistryKey _RunKey;
        private RegistryKey _AppKey;

        private RegistryKey RunKey
        {
            get
            {
                if (_RunKey == null)
                {
                    // Opened writable because SetAutoRun sets and deletes values here.
                    _RunKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                }
                return _RunKey;
            }
        }

        private RegistryKey AppKey
        {
            get
            {
                if (_AppKey == null)
                {
                    _AppKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + AppName);
                }
                return _AppKey;
            }
        }

        public bool IsAutoRun()
        {
            return RunKey.GetValue(AppName, "").ToString().Length > 0;
        }

        public bool IsAutoHide()
        {
            return AppKey.GetValue("AutoHide", 0).ToString() == "1";
        }

        public bool IsFirstRun()
        {
            // A missing value defaults to 1, so a fresh install counts as a first run.
            return AppKey.GetValue("FirstRun", 1).ToString() == "1";
        }

        public void SetAutoRun(string ExecutablePath)
        {            
            if (ExecutablePath != "")
            {
                RunKey.SetValue(AppName, ExecutablePath);
            }
            else
            {
                // Passing false makes removal a no-op when no auto-run entry exists, so disabling
                // twice does not throw.
                RunKey.DeleteValue(AppName, false);
            }
        }
                
        public void SetAutoHide(bool AutoHide)
        {
            // The bool is stored as DWord 1 or 0, which is why the readers compare the text
            // against "1".
            AppKey.SetValue("AutoHide", AutoHide, RegistryValueKind.DWord);
        }

        public void SetFirstRun(bool FirstRun)
        {
            AppKey.SetValue("FirstRun", FirstRun, RegistryValueKind.DWord);
        }

        public void Close()
        {
            if (_RunKey != null)
            {
                _RunKey.Close();
                // Clearing the field lets the getter reopen the key on later use.
                _RunKey = null;
            }
            if (_AppKey != null)
            {
                _AppKey.Close();
                _AppKey = null;
            }
        }
    }
}
