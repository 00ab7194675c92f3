namespace DraveNex.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DraveNex.Resources.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BrowserConnected {
            get {
                return ResourceManager.GetString("BrowserConnected", resourceCulture);
            }
        }
        
        internal static string BrowserDisconnected {
            get {
                return ResourceManager.GetString("BrowserDisconnected", resourceCulture);
            }
        }
        
        internal static string BrowserFailed {
            get {
                return ResourceManager.GetString("BrowserFailed", resourceCulture);
            }
        }
        
        internal static string PaymentConnectorAlreadyRunning {
            get {
                return ResourceManager.GetString("PaymentConnectorAlreadyRunning", resourceCulture);
            }
        }
        
        internal static string PaymentDevice {
            get {
                return ResourceManager.GetString("PaymentDevice", resourceCulture);
            }
        }
        
        internal static string PaymentDeviceConnected {
            get {
                return ResourceManager.GetString("PaymentDeviceConnected", resourceCulture);
            }
        }
        
        internal static string PaymentDeviceDisconnected {
            get {
                return ResourceManager.GetString("PaymentDeviceDisconnected", resourceCulture);
            }
        }
        
        internal static string Purchase {
            get {
                return ResourceManager.GetString("Purchase", resourceCulture);
            }
        }
        
        internal static string Reversal {
            get {
                return ResourceManager.GetString("Reversal", resourceCulture);
            }
        }
        
        internal static string ServerFailed {
            get {
                return ResourceManager.GetString("ServerFailed", resourceCulture);
            }
        }
        
        internal static string ServerStarted {
            get {
                return ResourceManager.GetString("ServerStarted", resourceCulture);
            }
        }
        
        internal static string ServerStopped {
            get {
                return ResourceManager.GetString("ServerStopped", resourceCulture);
            }
        }
    }
}
