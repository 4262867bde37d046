namespace CloudStoragePicker.MediaFire {
    /// <summary>
    ///   ローカライズされた文字列などを検索する、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CloudStoragePicker.MediaFire.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD {
            get {
                return ResourceManager.GetString("DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD", resourceCulture);
            }
        }
        
        internal static string DIALOGLOGIN_REQUIRE_PASSWORD {
            get {
                return ResourceManager.GetString("DIALOGLOGIN_REQUIRE_PASSWORD", resourceCulture);
            }
        }
        
        internal static string DIALOGLOGIN_REQUIRE_USERNAME {
            get {
                return ResourceManager.GetString("DIALOGLOGIN_REQUIRE_USERNAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   System.Drawing.Icon 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Icon MEDIAFIRE_ICO {
            get {
                object obj = ResourceManager.GetObject("MEDIAFIRE_ICO", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string MEDIAFIRE_LONG_DESC {
            get {
                return ResourceManager.GetString("MEDIAFIRE_LONG_DESC", resourceCulture);
            }
        }
        
        internal static string MEDIAFIRE_SHORT_DESC {
            get {
                return ResourceManager.GetString("MEDIAFIRE_SHORT_DESC", resourceCulture);
            }
        }
        
        internal static string MEDIAFIRE_PRO_ACCOUNT {
            get {
                return ResourceManager.GetString("MEDIAFIRE_PRO_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string MEDIAFIRE_FREE_ACCOUNT {
            get {
                return ResourceManager.GetString("MEDIAFIRE_FREE_ACCOUNT", resourceCulture);
            }
        }
    }
}
