// Stand-in for BBS.BAXI.BaxiCtrl of the Nets BAXI .NET library and the card terminal behind it
// (served by no registry; a device). Only the members that DraveNex.Controllers.Baxi uses.
// Closed, every call is refused. Open, calls are accepted and the terminal answers afterwards on
// another thread: a transfer after about three seconds (rejected when aborted first), an administration shortly.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BBS.BAXI
{
    public class LocalModeEventArgs
    {
        public string LocalModeResultData;
        public int Result;
        public int AccumulatorUpdate;
        public int IssuerId;
        public string CardIssuerName;
        public string AID;
        public string TruncatedPan;
        public string Timestamp;
        public int VerificationMethod;
        public string SessionNumber;
        public string StanAuth;
        public int TotalAmount;
        public string ResponseCode;
        public string RejectionReason;
    }

    public class JsonReceivedArgs : EventArgs
    {
        public string JsonString { get; set; }
    }

    public class DisplayTextEventArgs : EventArgs
    {
        public string DisplayText { get; set; }
    }

    public class PrintTextEventArgs : EventArgs
    {
        public string PrintText { get; set; }
    }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }

    public class TransferAmountArgs
    {
        public string OperID { get; set; }
        public int Amount1 { get; set; }
        public byte Type1 { get; set; }
        public int Amount2 { get; set; }
        public byte Type2 { get; set; }
        public int Amount3 { get; set; }
        public byte Type3 { get; set; }
        public string HostData { get; set; }
        public string ArticleDetails { get; set; }
        public string PaymentConditionCode { get; set; }
        public string AuthCode { get; set; }
        public string OptionalData { get; set; }
    }

    public class AdministrationArgs
    {
        public AdministrationArgs(int admCode, string operID)
        {
            AdmCode = admCode;
            OperID = operID;
        }

        public int AdmCode { get; }
        public string OperID { get; }
    }

    public class SendJsonArgs
    {
        public SendJsonArgs(string jsonData)
        {
            JsonData = jsonData;
        }

        public string JsonData { get; }
    }

    public class SendTldArgs
    {
        public string TldType { get; set; }
        public byte[] TldField { get; set; }
    }

    public class BaxiCtrl : IDisposable
    {
        private const int Abort = 12594;

        private readonly ManualResetEvent aborted = new ManualResetEvent(false);
        private bool open;
        private int stan = 100000;

        public string LogFilePath { get; set; }
        public string LogFilePrefix { get; set; }
        public string MultiInstanceConfigFile { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public int PinByPass { get; set; }
        public int MethodRejectCode { get; private set; }
        public string MethodRejectInfo { get; private set; }

        public event EventHandler<LocalModeEventArgs> OnLocalMode;
        public event EventHandler<JsonReceivedArgs> OnJsonReceived;
        public event EventHandler<DisplayTextEventArgs> OnDisplayText;
        public event EventHandler<PrintTextEventArgs> OnPrintText;
        public event EventHandler<BaxiErrorEventArgs> OnError;

        public int Open()
        {
            open = true;
            return Accept();
        }

        public bool IsOpen()
        {
            return open;
        }

        public int Close()
        {
            open = false;
            return 1;
        }

        public void Dispose()
        {
            Close();
        }

        public int TransferAmount(TransferAmountArgs args)
        {
            if (!open) return Reject();
            aborted.Reset();
            ThreadPool.RegisterWaitForSingleObject(aborted, (state, timedOut) =>
            {
                if (!timedOut)
                {
                    OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 2, ResponseCode = "Q5", RejectionReason = "Aborted" });
                    return;
                }
                string stanAuth = Interlocked.Increment(ref stan).ToString();
                Print("Type " + (char)args.Type1 + " Amount " + args.Amount1 + " Ref " + stanAuth);
                OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 0, TotalAmount = args.Amount1, StanAuth = stanAuth });
            }, null, 3000, true);
            return Accept();
        }

        public int Administration(AdministrationArgs args)
        {
            if (!open) return Reject();
            if (args.AdmCode == Abort)
            {
                aborted.Set();
            }
            else
            {
                Task.Delay(100).ContinueWith(t =>
                {
                    Print("Administration " + args.AdmCode + " Operator " + args.OperID);
                    OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 1, StanAuth = "" });
                });
            }
            return Accept();
        }

        public int SendJson(SendJsonArgs args)
        {
            return open ? Accept() : Reject();
        }

        public int SendTLD(SendTldArgs args)
        {
            return open ? Accept() : Reject();
        }

        private void Print(string text)
        {
            OnPrintText?.Invoke(this, new PrintTextEventArgs { PrintText = text + "\n" });
        }

        private int Accept()
        {
            MethodRejectCode = 0;
            MethodRejectInfo = "";
            return 1;
        }

        private int Reject()
        {
            MethodRejectCode = 1;
            MethodRejectInfo = "Terminal is not open";
            return 0;
        }
    }
}
