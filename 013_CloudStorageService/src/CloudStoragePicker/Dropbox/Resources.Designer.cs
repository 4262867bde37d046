namespace CloudStoragePicker.Dropbox {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CloudStoragePicker.Dropbox.Resources", typeof(Resources).Assembly);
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

        internal static string AUTH_CALLBACK_LANG {
            get {
                return ResourceManager.GetString("AUTH_CALLBACK_LANG", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon DROPBOX_ICO {
            get {
                object obj = ResourceManager.GetObject("DROPBOX_ICO", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static string DROPBOX_LONG_DESC {
            get {
                return ResourceManager.GetString("DROPBOX_LONG_DESC", resourceCulture);
            }
        }

        internal static string DROPBOX_SHORT_DESC {
            get {
                return ResourceManager.GetString("DROPBOX_SHORT_DESC", resourceCulture);
            }
        }
    }
}
