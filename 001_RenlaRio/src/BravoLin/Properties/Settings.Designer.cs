namespace BravoLin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.13.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sessionName
        {
            get
            {
                return ((string)(this["sessionName"]));
            }
            set
            {
                this["sessionName"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sessionToken
        {
            get
            {
                return ((string)(this["sessionToken"]));
            }
            set
            {
                this["sessionToken"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sessionAuthToken
        {
            get
            {
                return ((string)(this["sessionAuthToken"]));
            }
            set
            {
                this["sessionAuthToken"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sessionUsername
        {
            get
            {
                return ((string)(this["sessionUsername"]));
            }
            set
            {
                this["sessionUsername"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int defaultLang
        {
            get
            {
                return ((int)(this["defaultLang"]));
            }
            set
            {
                this["defaultLang"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://usbsync-cloud.example/api/usb-sync/events")]
        public string OutboxEndpointUrl
        {
            get
            {
                return ((string)(this["OutboxEndpointUrl"]));
            }
            set
            {
                this["OutboxEndpointUrl"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://usbsync-cloud.example/api/usb-sync/")]
        public string ApiBaseUrl
        {
            get
            {
                return ((string)(this["ApiBaseUrl"]));
            }
            set
            {
                this["ApiBaseUrl"] = value;
            }
        }
    }
}
