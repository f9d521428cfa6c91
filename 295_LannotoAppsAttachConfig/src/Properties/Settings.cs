namespace Lannoto.Apps.AttachConfig.Properties
{
    /// <summary>
    /// The wizard's application settings: the process names of the two management consoles that
    /// must be closed before a configuration is attached, and the switches that skip its checks.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Lannoto.ManagementConsole")]
        public string UserInterfaceProcessName => (string)this[nameof(UserInterfaceProcessName)];

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("OffsiteServer.ManagementConsole")]
        public string OffsiteUserInterfaceProcessName => (string)this[nameof(OffsiteUserInterfaceProcessName)];

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool SuppressCheckUiClosed => (bool)this[nameof(SuppressCheckUiClosed)];

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool SuppressCheckNewConfig => (bool)this[nameof(SuppressCheckNewConfig)];

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool SuppressStopAndStartServices => (bool)this[nameof(SuppressStopAndStartServices)];
    }
}
