namespace Lannoto.Store.Services.Server.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.2.0.0")]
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

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:10:00")]
        public global::System.TimeSpan OperationInactivityLimit
        {
            get
            {
                return ((global::System.TimeSpan)(this["OperationInactivityLimit"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:30")]
        public global::System.TimeSpan LongCallTimeout
        {
            get
            {
                return ((global::System.TimeSpan)(this["LongCallTimeout"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DedupSvc_DisableDedupServiceErrorDetection
        {
            get
            {
                return ((bool)(this["DedupSvc_DisableDedupServiceErrorDetection"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:30")]
        public global::System.TimeSpan DedupSvc_WaitToForRebuildStateTimeout
        {
            get
            {
                return ((global::System.TimeSpan)(this["DedupSvc_WaitToForRebuildStateTimeout"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("32768")]
        public int DedupSvcDirect_UntrackByFreeSpaceMaxBatch
        {
            get
            {
                return ((int)(this["DedupSvcDirect_UntrackByFreeSpaceMaxBatch"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:50")]
        public global::System.TimeSpan Clock_Leeway
        {
            get
            {
                return ((global::System.TimeSpan)(this["Clock_Leeway"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20000000")]
        public int DedupSvc_MaxRealmTrackBlocks
        {
            get
            {
                return ((int)(this["DedupSvc_MaxRealmTrackBlocks"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:10:00")]
        public global::System.TimeSpan DedupSvc_PruneInterval
        {
            get
            {
                return ((global::System.TimeSpan)(this["DedupSvc_PruneInterval"]));
            }
        }
    }
}
