namespace CloudStoragePicker.ObvoRia
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CloudStoragePicker.ObvoRia.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Icon ObvoRia
        {
            get
            {
                object obj = ResourceManager.GetObject("ObvoRia", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static string OBVORIA_LONG_DESC
        {
            get
            {
                return ResourceManager.GetString("OBVORIA_LONG_DESC", resourceCulture);
            }
        }

        internal static string OBVORIA_SHORT_DESC
        {
            get
            {
                return ResourceManager.GetString("OBVORIA_SHORT_DESC", resourceCulture);
            }
        }
    }
}
