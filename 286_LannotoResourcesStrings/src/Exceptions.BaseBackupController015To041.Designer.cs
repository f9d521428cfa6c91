namespace Lannoto.Resources.Strings {
    using System;
    
    
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1035-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings, ensure VSS components are present.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.NO.ITEMS.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error in the VSS snapshot engine has occurred because VSS component &apos;%1&apos; is missing from the target.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101E-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings, ensure VSS components are present.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.NO.ITEMS.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An object with the ident &quot;%1&quot; has already been registered and Lannoto did not attempt registration. This usually occurs when the VSS component supplies a valid GUID for the objectId field.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101F-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%2&gt;, GUID &quot;%1&quot;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.DUP.GUID.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The &quot;%1&quot; component is already marked as selected for recovery and the recovered state does not have partial backup attributes. This usually occurs when another registration is issued to the IVssBackupComponents interface and impacts the recovery backup attributes. This scenario may occur when using &quot;selective restore&quot; modes when this attribute needs updating.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1020-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;TBD&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.CFG.STATE.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_019_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while attempting to register a VSS component named &quot;%1&quot; with component type &quot;%2&quot;. The snapshot session has either expired or otherwise invalid. This usually occurs when attempting to add components to a snapshot session that has already been committed.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1022-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;Name %1, Type %2&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.OBJ.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_021_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %2 &quot;%1&quot; are not part of any group that accepts a new member. This usually occurs when attempting to register entities that are already part of another group.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1023-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1, %2&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable the Manually Add Components option and select the reported use case from the VSS component pane.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.NON.ITEM.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_022_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An object &quot;%1&quot; has already been added to the snapshot set. Duplicates are not permitted and the object identifier must be unique.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1024-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.DUP.OBJ.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_023_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The &quot;%1&quot; component is already marked as selected for recovery and the original backup attributes mark the component as partial. This usually occurs when another registration is issued to the IVssBackupComponents interface and impacts the recovery backup attributes. This scenario may occur when using &quot;selective restore&quot; modes when these attributes need updating.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1025-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;TBD&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.CFG.STATE.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_024_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while attempting to register Unicode component named &quot;%2&quot; and type &quot;%3&quot; for object &quot;%1&quot;. A component with conflicting information has already been registered.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1026-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;ID %1, Name %2, Type %3&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.OBJ.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_025_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The component &quot;%1&quot; within writer &quot;%2&quot; isn&apos;t selected for backup. There is no component which can be backed up by the VSS provider. Hence, the error is generated. This usually occurs when attempting to register entities that are not present.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_026 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_026", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable the Manually Add Components option and select the reported use case from the VSS component pane.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_026_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An invalid VSS PATH was requested: &quot;%1&quot;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101D-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %1.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the VSS component supplies valid PATH entries and ensure VSS components are working correctly.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.PATH.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_027_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A fatal error occurred while attempting to resolve the specified system path &quot;%1&quot;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101F-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gather additional logs, possible bug with VSS.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.EXP.MDE.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_028_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An invalid VSS registry path variable was requested and ignored in report.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101C-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &quot;%1&quot; with data type &quot;%2&quot; and value &quot;%3&quot;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the VSS component supplies valid entity strings and ensure VSS components are working correctly.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.VAR.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_029_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An invalid VSS file name variable was requested.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101E-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;%1&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the VSS component supplies valid FILE names and ensure VSS components are working correctly.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.FIL.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_030_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while selecting VSS &apos;%1&apos; on component named &apos;%2&apos;&apos; and type &apos;%3&apos;. A component with conflicting information has already been registered.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-101A-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;Operation &quot;%1&quot;, Component Name &quot;%2&quot;, Component Type &quot;%3&quot;&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.MAT.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_031_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while selecting VSS &apos;%1&apos;. A component with conflicting information has already been registered.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1020-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;Operation &quot;%1&quot;&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.MAT.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_032_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while attempting to register Unicode component named &quot;%2&quot; of type &quot;%3&quot; for object &quot;%1&quot;. An object with the same ID, but non-matching attributes and indexes is already registered.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1020-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;ID %1, Component Name %2, Component Type %3&gt;.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify job settings and ensure other backup jobs are not interacting with these VSS components.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.BAD.MAT.03.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_033_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restoring a &quot;system state&quot; backup requires that &quot;exclusive&quot; restore should be used as the restore method. The &quot;selective&quot; restore method is not presently supported.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1034-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Consult software restore instructions.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.NON.ITEMS.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_034_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restoring a &quot;system state&quot; backup requires that &quot;REPLACE&quot; should be used as the overwrite method. The &quot;KEEP&quot;, &quot;NEWER&quot;, &quot;REPLACE_IF_EXISTS&quot; methods are not presently supported.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1035-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Consult software restore instructions.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.NON.ITEMS.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_035_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure you are running the Lannoto Software Backup Windows Service on your client. Also if the service is installed please restart the service to bring back to a stable state. If the error poppup still persists please contact support. Thank you.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1005-098E-400D9E08-52A7D373C15D.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ensure the service is installed and running on your client.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure you are running the Lannoto Software Backup Windows Service on your client. Also if the service is installed please restart the service to bring back to a stable state.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.INC.DEV.14.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_036_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Lannoto VM Backup Service is not responding. Please ensure you are running the Lannoto Software Backup Windows Service on your client. Also please restart the service to bring back to a stable state. If the error poppup still persists please contact support. Thank you.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1005-098E-400D9E08-52A7D373C15D.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure you are running the Lannoto Software Backup Windows Service on your client. Also if the service is installed please restart the service to bring back to a stable state.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.INC.DEV.15.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_037_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1026-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the system configuration and look for other mitigations in the diagnostic properties of this message.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the system configuration and look for other mitigations in the diagnostic properties of this message.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.UNH.WIN.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_038_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1027-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify required VSS components are present on the system.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.MIS.VSS.01.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_039_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1020-4A4B-9E08-01050FF9C547.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify required VSS components are present on the system.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify required VSS components are present on the system.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TS.MIS.VSS.02.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_040_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to fullPCSnapshotUnknownStateWarningMesg.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_041 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E5A7268C-1096-44B9-B781-96EF8A6518B4.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BASEBACKUPCONTROLLER_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041_SOL", resourceCulture);
            }
        }
    }
}
