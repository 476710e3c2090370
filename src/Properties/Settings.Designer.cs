namespace JalnoVio.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0, 1024, 768")]
        public global::System.Drawing.Rectangle MainDlgBounds {
            get {
                return ((global::System.Drawing.Rectangle)(this["MainDlgBounds"]));
            }
            set {
                this["MainDlgBounds"] = value;
            }
        }
    }
}
