namespace MIVIRA.Properties
{
    /// <summary>
    /// The user settings of the window: the storage folder that is reopened at the next start.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StorageLocation
        {
            get
            {
                return ((string)(this["StorageLocation"]));
            }
            set
            {
                this["StorageLocation"] = value;
            }
        }
    }
}
