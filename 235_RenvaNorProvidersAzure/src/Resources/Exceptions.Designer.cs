namespace RenvaNor.Providers.Azure.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Exceptions {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Exceptions() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RenvaNor.Providers.Azure.Resources.Exceptions", typeof(Exceptions).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AzureStorageAccountTypeMightBeZrs {
            get {
                return ResourceManager.GetString("AzureStorageAccountTypeMightBeZrs", resourceCulture);
            }
        }
        
        internal static string AzureStorageAccountTypeNotSupported {
            get {
                return ResourceManager.GetString("AzureStorageAccountTypeNotSupported", resourceCulture);
            }
        }

        internal static string BackupDataCorrupted {
            get {
                return ResourceManager.GetString("BackupDataCorrupted", resourceCulture);
            }
        }

        internal static string BackupDataCouldNotBeFound {
            get {
                return ResourceManager.GetString("BackupDataCouldNotBeFound", resourceCulture);
            }
        }

        internal static string BlockCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("BlockCouldNotBeDeleted", resourceCulture);
            }
        }
        
        internal static string BlockCouldNotBeDownloaded {
            get {
                return ResourceManager.GetString("BlockCouldNotBeDownloaded", resourceCulture);
            }
        }

        internal static string BlockCouldNotBeUploaded {
            get {
                return ResourceManager.GetString("BlockCouldNotBeUploaded", resourceCulture);
            }
        }

        internal static string ChecksumMismatchForBlob {
            get {
                return ResourceManager.GetString("ChecksumMismatchForBlob", resourceCulture);
            }
        }

        internal static string CloudVirtualMachineIdentifierWithRetentionPolicyCouldNotBeUpdated {
            get {
                return ResourceManager.GetString("CloudVirtualMachineIdentifierWithRetentionPolicyCouldNotBeUpdated", resourceCulture);
            }
        }

        internal static string ConfigurationFileCorrupted {
            get {
                return ResourceManager.GetString("ConfigurationFileCorrupted", resourceCulture);
            }
        }

        internal static string ConfigurationFileCouldNotBeFound {
            get {
                return ResourceManager.GetString("ConfigurationFileCouldNotBeFound", resourceCulture);
            }
        }

        internal static string ContainerWithoutValidMetadataDetected {
            get {
                return ResourceManager.GetString("ContainerWithoutValidMetadataDetected", resourceCulture);
            }
        }

        internal static string CouldNotCheckWhetherFileExists {
            get {
                return ResourceManager.GetString("CouldNotCheckWhetherFileExists", resourceCulture);
            }
        }

        internal static string CouldNotCloseSession {
            get {
                return ResourceManager.GetString("CouldNotCloseSession", resourceCulture);
            }
        }

        internal static string CouldNotRunRetentionPolicy {
            get {
                return ResourceManager.GetString("CouldNotRunRetentionPolicy", resourceCulture);
            }
        }

        internal static string CouldNotStartBackupOrRestoreSession {
            get {
                return ResourceManager.GetString("CouldNotStartBackupOrRestoreSession", resourceCulture);
            }
        }

        internal static string CouldNotStartRetentionSession {
            get {
                return ResourceManager.GetString("CouldNotStartRetentionSession", resourceCulture);
            }
        }

        internal static string DataContainerAlreadyLeased {
            get {
                return ResourceManager.GetString("DataContainerAlreadyLeased", resourceCulture);
            }
        }

        internal static string DataContainerCanOnlyBeCreatedInBackupSessions {
            get {
                return ResourceManager.GetString("DataContainerCanOnlyBeCreatedInBackupSessions", resourceCulture);
            }
        }

        internal static string DataContainerDoesNotExist {
            get {
                return ResourceManager.GetString("DataContainerDoesNotExist", resourceCulture);
            }
        }

        internal static string DataContainerIsCorruptedSinceDoesNotContainRealmId {
            get {
                return ResourceManager.GetString("DataContainerIsCorruptedSinceDoesNotContainRealmId", resourceCulture);
            }
        }

        internal static string FailedtoListTheVirtualMachinesAvailableInTheCurrentSession {
            get {
                return ResourceManager.GetString("FailedtoListTheVirtualMachinesAvailableInTheCurrentSession", resourceCulture);
            }
        }

        internal static string FailedToRetrieveAvailableRealms {
            get {
                return ResourceManager.GetString("FailedToRetrieveAvailableRealms", resourceCulture);
            }
        }

        internal static string FailedToRetrieveRetentionPolicies {
            get {
                return ResourceManager.GetString("FailedToRetrieveRetentionPolicies", resourceCulture);
            }
        }

        internal static string FailedToRetrieveTheVersionsAvailableForRestore {
            get {
                return ResourceManager.GetString("FailedToRetrieveTheVersionsAvailableForRestore", resourceCulture);
            }
        }

        internal static string FailedToRetrieveVirtualMachinesBackupVersions {
            get {
                return ResourceManager.GetString("FailedToRetrieveVirtualMachinesBackupVersions", resourceCulture);
            }
        }

        internal static string FailedToUpdateRetentionPolicy {
            get {
                return ResourceManager.GetString("FailedToUpdateRetentionPolicy", resourceCulture);
            }
        }

        internal static string FileCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("FileCouldNotBeDeleted", resourceCulture);
            }
        }

        internal static string FileCouldNotBeDownloaded {
            get {
                return ResourceManager.GetString("FileCouldNotBeDownloaded", resourceCulture);
            }
        }

        internal static string FileCouldNotBeUploaded {
            get {
                return ResourceManager.GetString("FileCouldNotBeUploaded", resourceCulture);
            }
        }

        internal static string FileIdentifierWithFilenameCouldNotBeUpdated {
            get {
                return ResourceManager.GetString("FileIdentifierWithFilenameCouldNotBeUpdated", resourceCulture);
            }
        }

        internal static string InfoContainerAlreadyLeased {
            get {
                return ResourceManager.GetString("InfoContainerAlreadyLeased", resourceCulture);
            }
        }

        internal static string InvalidContainerVersion {
            get {
                return ResourceManager.GetString("InvalidContainerVersion", resourceCulture);
            }
        }

        internal static string LastRetentionCouldNotBeRetrieved {
            get {
                return ResourceManager.GetString("LastRetentionCouldNotBeRetrieved", resourceCulture);
            }
        }

        internal static string LastRetentionCouldNotBeSet {
            get {
                return ResourceManager.GetString("LastRetentionCouldNotBeSet", resourceCulture);
            }
        }

        internal static string LastRetentionTimeCouldNotBeSet {
            get {
                return ResourceManager.GetString("LastRetentionTimeCouldNotBeSet", resourceCulture);
            }
        }

        internal static string LifetimeDatabaseCorrupted {
            get {
                return ResourceManager.GetString("LifetimeDatabaseCorrupted", resourceCulture);
            }
        }

        internal static string LifetimeDatabaseCouldNotBeFound {
            get {
                return ResourceManager.GetString("LifetimeDatabaseCouldNotBeFound", resourceCulture);
            }
        }

        internal static string MappingDatabaseCorrupted {
            get {
                return ResourceManager.GetString("MappingDatabaseCorrupted", resourceCulture);
            }
        }

        internal static string MappingDatabaseCouldNotBeFound {
            get {
                return ResourceManager.GetString("MappingDatabaseCouldNotBeFound", resourceCulture);
            }
        }

        internal static string MappingDatabasesAndConfigurationFilesCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("MappingDatabasesAndConfigurationFilesCouldNotBeDeleted", resourceCulture);
            }
        }

        internal static string NoPermissionToCreateDataContainer {
            get {
                return ResourceManager.GetString("NoPermissionToCreateDataContainer", resourceCulture);
            }
        }

        internal static string NoPermissionToCreateFilesTable {
            get {
                return ResourceManager.GetString("NoPermissionToCreateFilesTable", resourceCulture);
            }
        }

        internal static string NoPermissionToCreateInfoContainer {
            get {
                return ResourceManager.GetString("NoPermissionToCreateInfoContainer", resourceCulture);
            }
        }

        internal static string OldFileCouldNotBeSaved {
            get {
                return ResourceManager.GetString("OldFileCouldNotBeSaved", resourceCulture);
            }
        }

        internal static string RealmSelectorStringTooLong {
            get {
                return ResourceManager.GetString("RealmSelectorStringTooLong", resourceCulture);
            }
        }

        internal static string RetentionContainerDoesNotExist {
            get {
                return ResourceManager.GetString("RetentionContainerDoesNotExist", resourceCulture);
            }
        }

        internal static string SessionCouldNotBeRenewed {
            get {
                return ResourceManager.GetString("SessionCouldNotBeRenewed", resourceCulture);
            }
        }

        internal static string SessionDoesNotExist {
            get {
                return ResourceManager.GetString("SessionDoesNotExist", resourceCulture);
            }
        }

        internal static string SessionTypeNotSupported {
            get {
                return ResourceManager.GetString("SessionTypeNotSupported", resourceCulture);
            }
        }

        internal static string TheFileWithIdentifierNotFoundInFilesTable {
            get {
                return ResourceManager.GetString("TheFileWithIdentifierNotFoundInFilesTable", resourceCulture);
            }
        }

        internal static string ThereIsaRetentionAlreadyRunningOnContainer {
            get {
                return ResourceManager.GetString("ThereIsaRetentionAlreadyRunningOnContainer", resourceCulture);
            }
        }

        internal static string VirtualMachineCouldNotBeDeleted {
            get {
                return ResourceManager.GetString("VirtualMachineCouldNotBeDeleted", resourceCulture);
            }
        }
    }
}
