#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem displaying the XEN VM.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem displaying the XEN VM.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_857_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_857_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The VMware backup controller YYY..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VMware backup controller stuff and things..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_858_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_858_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem displaying the VMware backup controller.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem displaying the VMware backup controller.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPCONTROLLER_859_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPCONTROLLER_859_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to verify all pending backups..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to verify all pending backups..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ESXi version 1.2.33 or higher is required..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This version of ESXi is unsupported..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Virtual machine kernel log entries were created..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Virtual machine kernel log entries were created..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Xxx..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to an I/O error reported by ESXi..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to I/O error reported by ESXi..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_009_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem reading from disk..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem reading from disk..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_010_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem writing to disk..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem writing to disk..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_011_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The ESXi storage device is congested..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The ESXi storage device is congested..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_012_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The datastore is full..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The datastore is full..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_013_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some sort of weirdness is going on in the hypervisor...
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to That was a weird bit of stuff that happened..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_014_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There&apos;s a VADP proxy, there is absolutely is, there bloody well is....
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Oh well... there&apos;s the VADP proxy....
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup-related hypervisor task was aborted..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup-related hypervisor task was aborted..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unstunning of virtual machine failed..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unstunning of virtual machine failed..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create snapshot to verify that backup was successful..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create snapshot to verify that backup was successful..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No snapshot found for finalization i.e. transfering changed blocks..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No snapshot found for finalization i.e. transfering changed blocks..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_019_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to obtain Time Server Information with Id..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to obtain Time Server Information with Id..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_020_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to list disks from service..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please consult Support for further help.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to list disks from service..
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_021_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to get disk image from service (unsupportedDiskFormat) [300002].Outdated proxy appliance software: update RDscli to v11.8.13 DisklibVersion: 04.08.01.00.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_022 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This issue is known and common in this scenario.
        /// </summary>
        public static string ALTERR_VMWAREBACKUPPROVIDER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022_SHOW", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
