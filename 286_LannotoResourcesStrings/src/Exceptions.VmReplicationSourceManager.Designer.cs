#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {

        /// <summary>
        ///   Looks up a localized string similar to {0} could not be added to the protection list
        ///because it does not have a Primary IP Address assigned. After a validation wait to see if the {0} 
        ///
        ///has an IP address assigned and try to add it again. If the {0} still lacks an IP 
        ///address, then a manual exclusion should be requested instead..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to After a validation wait to see if the {0} has an IP address assigned and try to add it again. If the {0} still lacks an IP address, then a manual exclusion should be requested instead..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}{1} could not be protected because it does not have a Primary IP Address assigned. VMs or physical machines (servers or workstations) that are detected by Replica, but do not have a Primary IP Address assigned shouldn't be protected because protecting them could result in unpredictable network behavior..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Before attempting to protect the {0} wait 30 minutes then try again, if the 'Primary IP Address' isn't set then {0} has no IP address assigned. Assign an IP address and allow time for Replica to update itself, once this is complete the {0} will appear in your Protected Servers list..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replica.static.tr.ALT_ERR_VMREPLICATIONSOURCEMGR.221.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replica cannot access {0} using VMware network cannot be reached from Replica Site..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check if the destination {0} can be accessed from the Replica Site..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix this error by :
        ///
        ///1) Stop replication for this relationship if running
        ///2) Add a VMware VMkernel interface on the network.
        ///
        ///A detailed article on how to do this is available here- {1}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string holding a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}{1} could not be protected because it does not have a Primary IP Address assigned. VMs or physical machines (servers or workstations) that are detected by Replica, but do not have a Primary IP Address assigned shouldn't be protected because protecting them could result in unpredictable network behavior..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Before attempting to protect the {0} wait 30 minutes then try again, if the 'Primary IP Address' isn't set then {0} has no IP address assigned. Assign an IP address and allow time for Replica to update itself, once this is complete the {0} will appear in your Protected Servers list..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.PrimaryIPAddressNotSet.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_009_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_010_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_011_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_012_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_013_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {1} can not be added to the protection list because it is already a target of the primary {0}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between the primary {0} and the Target {1} before adding it to the protection list.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_014_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}{1} can not be added to the protection list because it is already a target of the primary {0}..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please remove the relationship between {0} and the Target and attempts to Add it back into the protection list. Adding it back into the list could cause replication errors..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.TargetPartOf_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {2}&lt;BR /&gt;
        ///The application {0} {1} cannot be protected because the DLL {2} which was found running on VM or server is not present on the source Replica machine {3}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}&lt;BR /&gt;
        ///If this DLL needs to be protected it has to be ensured that this DLL is kept in sync with the source server {1} path {2}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine {2} &lt;BR /&gt;
        ///VMM does not support applications which are added to the protection list with a file name less than {0} characters.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine {2} &lt;BR /&gt;
        ///Split application detected on the machine {2}. Applications with a different binary installed on the Replica machine and a different binary installed on the machine {2} cannot be protected.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {2}&lt;BR /&gt;
        ///Application {0} {1} on the machine {2} cannot be protected. Below are the DLLs which cannot be found on the Replica machine {3} but are running on {2}.
        ///&lt;BR /&gt;
        ///{4}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}&lt;BR /&gt;
        ///Ensure that the DLL files are kept in sync between these two machines or add the DLLs to the exclusion list of the relationship.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_019_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine {2} &lt;BR /&gt;
        ///{1} Microsoft SQL Server Express Edition was detected on the machine {2}. MS SQL Express Edition is excluded from the protection due to its inabilty to start when a DB size goes over {0} GB limit..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_020_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {2}&lt;BR /&gt;
        ///Application {0} {1} on the machine {2} cannot be protected because it was unable to gather sufficient information needed to determine if the application is split or not.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}&lt;BR /&gt;
        ///Verify that the VM {2} is responding and the application servce {0} {1} is running correctly then protect it again..
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationMissing_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_021_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine {1} &lt;BR /&gt;
        ///One or more applications found on the machine {1} may be excluded from protection because it is supported on a cluster configuration. These applications are supported on {0}. Ensure these applications are protected via the  {0}, not as a {2}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_022_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some of {0} {1} applications on the machine {2} were excluded from protection because it has a single instance version of the {0} configured. The applications are: &lt;BR /&gt;
        ///&lt;BR /&gt;
        ///{3}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_023_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationAccessFailed.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Application services on {1} are disabled. Enable {0} services for the application {3} to successfully complete protection process.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable {0} services.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationAccessFailed_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_024_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationAccessFailed.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine {0} &lt;BR /&gt;
        ///Some application(s) found on the VM {0} could not be protected as the Pre-Failover Script for protection could not succeed in changing the state of those applications to running status. The scripts message is as : {2}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationAccessFailed_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_025_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;BR /&gt;
        ///Protected VM {0} &lt;BR /&gt; replication's source machine {1} or target machine {2}  may have recently restarted. Applications on the individual servers causes replication on the application to restart. &lt;BR /&gt;
        ///&lt;BR /&gt;
        ///Relationship {3}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized solution string.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut_show.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} followed by a help article link.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_026_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add-RelationshipIntoProtectionList.ApplicationFilteredOut.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_027 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_027", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SYS_WRN_AL.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_027_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;BR /&gt;
        ///{0} &lt;BR /&gt;
        ///&lt;BR /&gt;
        ///{1}.
        /// </summary>
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_027_SHOW", resourceCulture);
            }
        }
    }
}
