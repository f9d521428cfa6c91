namespace Lannoto.Resources.Strings {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {

        /// <summary>
        ///   Looks up a localized string similar to Lannoto Cloud does not support the Microsoft 365 OneDrive for Business API.  This account will need to be removed and re-added using the API.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_125_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rollback requested to remove the datastore after a failed operation..
        /// </summary>
        public static string ALTERR_ROLLBACK_125_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to https://www.microsoft.com/en-us/microsoft-365/blog/microsoft-365-apis-retirement/.
        /// </summary>
        public static string ALTERR_ROLLBACK_125_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP. Will not start.
        /// </summary>
        public static string ALTERR_ROLLBACK_300 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_300_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_300_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_300_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rollback requested to rollback the datastore to last known good configuration..
        /// </summary>
        public static string ALTERR_ROLLBACK_300_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_300_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP.
        /// </summary>
        public static string ALTERR_ROLLBACK_301 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_301_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_301_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_301_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rollback requested to rollback the datastore to a last known temporary configuration or remove the datastore..
        /// </summary>
        public static string ALTERR_ROLLBACK_301_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_301_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_301_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP.
        /// </summary>
        public static string ALTERR_ROLLBACK_302 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_302_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_302_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_302_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rollback requested to rollback the datastore to last successfully completed configuration or remove the datastore..
        /// </summary>
        public static string ALTERR_ROLLBACK_302_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_302_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_302_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP.
        /// </summary>
        public static string ALTERR_ROLLBACK_304 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_304_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_304_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_304_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rollback requested to remove the datastore after a failed operation..
        /// </summary>
        public static string ALTERR_ROLLBACK_304_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_304_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_304_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access denied or temporary error from the server.
        /// </summary>
        public static string ALTERR_ROLLBACK_305 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_305_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_305_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_305_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local configuration does not match server credentials.  Rollback requested.
        /// </summary>
        public static string ALTERR_ROLLBACK_305_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_305_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_305_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP.
        /// </summary>
        public static string ALTERR_ROLLBACK_306 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_306_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_306_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_306_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A non level 2 error has been encountered.  Error is either Transient or an Unexpected corruption..
        /// </summary>
        public static string ALTERR_ROLLBACK_306_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_306_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_306_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local store not initialized for requested CSP.
        /// </summary>
        public static string ALTERR_ROLLBACK_307 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_ROLLBACK_307_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ROLLBACK_307_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore may be created or recovered, or account may be disabled and re-added.  Contact Lannoto support for additional assistance..
        /// </summary>
        public static string ALTERR_ROLLBACK_307_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Another error encountered.  Rollback requested to remove datastore(s)..
        /// </summary>
        public static string ALTERR_ROLLBACK_307_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_ROLLBACK_307_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_307_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account is missing a datastore configuration. Account may need to be removed and re-added from console.
        /// </summary>
        public static string ALTERR_S3_001 {
            get {
                return ResourceManager.GetString("ALTERR_S3_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account may have been corrupted. Account may need to be removed and re-added from console.
        /// </summary>
        public static string ALTERR_S3_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to load any datastore for account. Account may need to be removed and re-added from console..
        /// </summary>
        public static string ALTERR_S3_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unrecovered error from earlier in the backup.  Will not start..
        /// </summary>
        public static string ALTERR_S3_002 {
            get {
                return ResourceManager.GetString("ALTERR_S3_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resolve error at that time having been encountered in earlier in the backup.  May require a full resend..
        /// </summary>
        public static string ALTERR_S3_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last known error has not been resolved. Process cannot resume..
        /// </summary>
        public static string ALTERR_S3_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error retrieving metadata for end of interval recovery point due to account or network issue. Account may need to be removed and re-added from console..
        /// </summary>
        public static string ALTERR_S3_003 {
            get {
                return ResourceManager.GetString("ALTERR_S3_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access to account may have been compromised or account is missing data. Account may need to be removed and re-added from console..
        /// </summary>
        public static string ALTERR_S3_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to load metadata for end of last day/interval recovery point from server. Local configuration does not match server credentials..
        /// </summary>
        public static string ALTERR_S3_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_003_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error with connection to service provider or invalid credentials. Account may need to be removed and re-added from console..
        /// </summary>
        public static string ALTERR_S3_004 {
            get {
                return ResourceManager.GetString("ALTERR_S3_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_004_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_004_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access to account may have been compromised. Account may need to be removed and re-added from console and password verified..
        /// </summary>
        public static string ALTERR_S3_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to determine lastKnownGood configuration. Local configuration does not match server credentials..
        /// </summary>
        public static string ALTERR_S3_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_004_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error while applying a datastore container .
        /// </summary>
        public static string ALTERR_S3_005 {
            get {
                return ResourceManager.GetString("ALTERR_S3_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error. Please contact support..
        /// </summary>
        public static string ALTERR_S3_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error while applying datastore container..
        /// </summary>
        public static string ALTERR_S3_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error while preparing datastore package..
        /// </summary>
        public static string ALTERR_S3_006 {
            get {
                return ResourceManager.GetString("ALTERR_S3_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error. Please contact support..
        /// </summary>
        public static string ALTERR_S3_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error encountered while preparing datastore package..
        /// </summary>
        public static string ALTERR_S3_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_006_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error while committing a datastore..
        /// </summary>
        public static string ALTERR_S3_007 {
            get {
                return ResourceManager.GetString("ALTERR_S3_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error encountered while attempting to commit a datastore change..
        /// </summary>
        public static string ALTERR_S3_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error encountered while attempting to commit a datastore change..
        /// </summary>
        public static string ALTERR_S3_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_007_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore already exists.  Most likely edge condition.  Process can not complete..
        /// </summary>
        public static string ALTERR_S3_008 {
            get {
                return ResourceManager.GetString("ALTERR_S3_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resend datastore for future retransmission.  Datastore may have previously completed..
        /// </summary>
        public static string ALTERR_S3_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datastore already exists on service provider.  Most likely edge condition or race condition.  Current process can not complete..
        /// </summary>
        public static string ALTERR_S3_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_008_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bandwidth Package App version not compatible with connected Mob Version. Update configuration..
        /// </summary>
        public static string ALTERR_S3_009 {
            get {
                return ResourceManager.GetString("ALTERR_S3_009", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_009_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_009_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bandwidth Package App version not compatible with connected Mob Version. Update configuration..
        /// </summary>
        public static string ALTERR_S3_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_009_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bandwidth Package App version not compatible with connected Mob Version. Update configuration..
        /// </summary>
        public static string ALTERR_S3_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_009_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_009_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AES ciphers used for encryption must be 256 bit..
        /// </summary>
        public static string ALTERR_S3_010 {
            get {
                return ResourceManager.GetString("ALTERR_S3_010", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_010_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_010_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local configuration was successfully updated. Please fix datastore key length to be 256 bits..
        /// </summary>
        public static string ALTERR_S3_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_010_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AES ciphers used for encryption must be 256 bit..
        /// </summary>
        public static string ALTERR_S3_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_010_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_010_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secured Protocol Version does not match key bit size. Update backup process..
        /// </summary>
        public static string ALTERR_S3_011 {
            get {
                return ResourceManager.GetString("ALTERR_S3_011", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_011_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_011_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Protocol version key bit size mismatch. Update backup process..
        /// </summary>
        public static string ALTERR_S3_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_011_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secured Protocol Version does not match key bit size. Update backup process..
        /// </summary>
        public static string ALTERR_S3_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_011_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_011_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method ResetSecureRandom =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_012 {
            get {
                return ResourceManager.GetString("ALTERR_S3_012", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_012_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_012_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error encrypting or decrypting package. Local configuration does not match server configuration or package may be corrupt. Please reboot, redownload package or contact support..
        /// </summary>
        public static string ALTERR_S3_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_012_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method ResetSecureRandom.
        /// </summary>
        public static string ALTERR_S3_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_012_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_012_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method SecureRandomStringGenerate =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_013 {
            get {
                return ResourceManager.GetString("ALTERR_S3_013", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_013_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_013_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error encrypting or decrypting package. Local configuration does not match server configuration or package may be corrupt. Please reboot, redownload package or contact support..
        /// </summary>
        public static string ALTERR_S3_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_013_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method SecureRandomStringGenerate.
        /// </summary>
        public static string ALTERR_S3_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_013_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_013_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method LoadCredentials =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_014 {
            get {
                return ResourceManager.GetString("ALTERR_S3_014", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_014_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_014_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error loading credentials. May need to be removed and re-added..
        /// </summary>
        public static string ALTERR_S3_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_014_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method LoadCredentials.
        /// </summary>
        public static string ALTERR_S3_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_014_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_014_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method SaveCredentials =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_015 {
            get {
                return ResourceManager.GetString("ALTERR_S3_015", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error saving credentials. Check permissions..
        /// </summary>
        public static string ALTERR_S3_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method SaveCredentials.
        /// </summary>
        public static string ALTERR_S3_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RequiresWoW64Redirect =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_016 {
            get {
                return ResourceManager.GetString("ALTERR_S3_016", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_016_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while determining Main Registry Location for restore VM..
        /// </summary>
        public static string ALTERR_S3_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_016_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RequiresWoW64Redirect.
        /// </summary>
        public static string ALTERR_S3_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_016_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RegKeyGetCollection =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_017 {
            get {
                return ResourceManager.GetString("ALTERR_S3_017", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_017_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_017_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while determining registry key checksum..
        /// </summary>
        public static string ALTERR_S3_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_017_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RegKeyGetCollection.
        /// </summary>
        public static string ALTERR_S3_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_017_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RegKeyCreate =&gt; Message: .
        /// </summary>
        public static string ALTERR_S3_018 {
            get {
                return ResourceManager.GetString("ALTERR_S3_018", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3_018_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3_018_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while determining creating required registry items..
        /// </summary>
        public static string ALTERR_S3_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error while calling the Public method RegKeyCreate.
        /// </summary>
        public static string ALTERR_S3_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3_018_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to find file for restore. Possible corrupt backup index..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001 {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service provider may have removed files..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to find file for restore. Possible corrupt backup index..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File chunk error while attempting to restore.  Consider retrying or rolling back to an earlier point..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002 {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Potential corruption issue with network, system, or service provider..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File chunk error while attempting to restore.  Consider retrying or rolling back to an earlier point..
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_S3RESTORELOGIC_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_S3RESTORELOGIC_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Revalidating to fix..
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to False.
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temporary condition that should self correct..
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Revalidating to fix..
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_SECONDARY_BACKUPPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARY_BACKUPPROVIDER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Rolling back to temporary configuration..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to False.
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temporary condition due to an overlap with a backup running at the same time..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Rolling back to temporary configuration..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Rolling back to last known successful configuration..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Potential corruption issue with content or database duplications..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary offsite provider does not have a persisted configuration. Rolling back to last known successful configuration..
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .
        /// </summary>
        public static string ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002_URL", resourceCulture);
            }
        }
    }
}
