namespace Lannoto.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Globals {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Globals() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Resources.Strings.Globals", typeof(Globals).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string MSP_Connection_Status {
            get {
                return ResourceManager.GetString("MSP_Connection_Status", resourceCulture);
            }
        }
        
        public static string AddedDefaultMaintenancePolicies {
            get {
                return ResourceManager.GetString("AddedDefaultMaintenancePolicies", resourceCulture);
            }
        }
        
        public static string AddedMaintenanceDataVerificationPolicies {
            get {
                return ResourceManager.GetString("AddedMaintenanceDataVerificationPolicies", resourceCulture);
            }
        }
        
        public static string AlreadyAutoCreatedBackupAgent {
            get {
                return ResourceManager.GetString("AlreadyAutoCreatedBackupAgent", resourceCulture);
            }
        }
        
        public static string AlreadyAutoCreatedHost {
            get {
                return ResourceManager.GetString("AlreadyAutoCreatedHost", resourceCulture);
            }
        }
        
        public static string ArchivedJobEntityTypesToVirtual {
            get {
                return ResourceManager.GetString("ArchivedJobEntityTypesToVirtual", resourceCulture);
            }
        }
        
        public static string AutoConfigurationEnabled {
            get {
                return ResourceManager.GetString("AutoConfigurationEnabled", resourceCulture);
            }
        }
        
        public static string AutoConfigurationValues {
            get {
                return ResourceManager.GetString("AutoConfigurationValues", resourceCulture);
            }
        }
        
        public static string AutoHostCreationInProgress {
            get {
                return ResourceManager.GetString("AutoHostCreationInProgress", resourceCulture);
            }
        }
        
        public static string BackupAgentConfigVersion {
            get {
                return ResourceManager.GetString("BackupAgentConfigVersion", resourceCulture);
            }
        }
        
        public static string BackupHealthMonitorEnabled {
            get {
                return ResourceManager.GetString("BackupHealthMonitorEnabled", resourceCulture);
            }
        }
        
        public static string CheckForSMARenewalsAfter {
            get {
                return ResourceManager.GetString("CheckForSMARenewalsAfter", resourceCulture);
            }
        }
        
        public static string ConfigRestored {
            get {
                return ResourceManager.GetString("ConfigRestored", resourceCulture);
            }
        }
        
        public static string DefaultBackupLocationsUpgradeDone {
            get {
                return ResourceManager.GetString("DefaultBackupLocationsUpgradeDone", resourceCulture);
            }
        }
        
        public static string DefaultSchedulesSaved {
            get {
                return ResourceManager.GetString("DefaultSchedulesSaved", resourceCulture);
            }
        }
        
        public static string DisabledCdpForVmware {
            get {
                return ResourceManager.GetString("DisabledCdpForVmware", resourceCulture);
            }
        }
        
        public static string EndUserSubscriptionAdded {
            get {
                return ResourceManager.GetString("EndUserSubscriptionAdded", resourceCulture);
            }
        }
        
        public static string IsFirstInstall {
            get {
                return ResourceManager.GetString("IsFirstInstall", resourceCulture);
            }
        }
        
        public static string IsMigratedFromV4 {
            get {
                return ResourceManager.GetString("IsMigratedFromV4", resourceCulture);
            }
        }
        
        public static string MaintenanceRoutineConfigBackupUpdate {
            get {
                return ResourceManager.GetString("MaintenanceRoutineConfigBackupUpdate", resourceCulture);
            }
        }
        
        public static string ManagedByVellaRel {
            get {
                return ResourceManager.GetString("ManagedByVellaRel", resourceCulture);
            }
        }
        
        public static string MigrateHide {
            get {
                return ResourceManager.GetString("MigrateHide", resourceCulture);
            }
        }
        
        public static string MultipleOffsiteLocationsAdded {
            get {
                return ResourceManager.GetString("MultipleOffsiteLocationsAdded", resourceCulture);
            }
        }
        
        public static string ProductUpdate_CheckForFuture {
            get {
                return ResourceManager.GetString("ProductUpdate_CheckForFuture", resourceCulture);
            }
        }
        
        public static string ProductUpdate_CheckResult {
            get {
                return ResourceManager.GetString("ProductUpdate_CheckResult", resourceCulture);
            }
        }
        
        public static string ProductUpdate_LastUpdateCheckedDate {
            get {
                return ResourceManager.GetString("ProductUpdate_LastUpdateCheckedDate", resourceCulture);
            }
        }
        
        public static string ProductUpdate_WaitSevenDays {
            get {
                return ResourceManager.GetString("ProductUpdate_WaitSevenDays", resourceCulture);
            }
        }
        
        public static string Proxmox18030UpdateBackupAgent {
            get {
                return ResourceManager.GetString("Proxmox18030UpdateBackupAgent", resourceCulture);
            }
        }
        
        public static string RequireClusterNodesCredentials {
            get {
                return ResourceManager.GetString("RequireClusterNodesCredentials", resourceCulture);
            }
        }
        
        public static string RetentionNotificationSeen {
            get {
                return ResourceManager.GetString("RetentionNotificationSeen", resourceCulture);
            }
        }
        
        public static string RetentionPoliciesPopulated {
            get {
                return ResourceManager.GetString("RetentionPoliciesPopulated", resourceCulture);
            }
        }
        
        public static string SandboxSchedulesAfterUpgradeToV8Set {
            get {
                return ResourceManager.GetString("SandboxSchedulesAfterUpgradeToV8Set", resourceCulture);
            }
        }
        
        public static string UnseenErrorsSinceLastLogin {
            get {
                return ResourceManager.GetString("UnseenErrorsSinceLastLogin", resourceCulture);
            }
        }
        
        public static string UpdatedEmailNotificationSettings {
            get {
                return ResourceManager.GetString("UpdatedEmailNotificationSettings", resourceCulture);
            }
        }
        
        public static string V4ProfileFolderDetected {
            get {
                return ResourceManager.GetString("V4ProfileFolderDetected", resourceCulture);
            }
        }
        
        public static string Vmware70UpdateBackupAgent {
            get {
                return ResourceManager.GetString("Vmware70UpdateBackupAgent", resourceCulture);
            }
        }
        
        public static string WinServer1709UpdateBackupAgents {
            get {
                return ResourceManager.GetString("WinServer1709UpdateBackupAgents", resourceCulture);
            }
        }
    }
}
