namespace Lannoto.Store.Foundation.Providers.Resource.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Store.Foundation.Providers.Resource.Properties.Resources", typeof(Resources).Assembly);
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
        public static string Azure_CorruptedFile {
            get {
                return ResourceManager.GetString("Azure_CorruptedFile", resourceCulture);
            }
        }
        public static string Azure_CorruptedFile_SOL {
            get {
                return ResourceManager.GetString("Azure_CorruptedFile_SOL", resourceCulture);
            }
        }
        public static string Azure_CorruptedFile_TS {
            get {
                return ResourceManager.GetString("Azure_CorruptedFile_TS", resourceCulture);
            }
        }
        public static string Azure_FileNotFound {
            get {
                return ResourceManager.GetString("Azure_FileNotFound", resourceCulture);
            }
        }
        public static string Azure_FileNotFound_SOL {
            get {
                return ResourceManager.GetString("Azure_FileNotFound_SOL", resourceCulture);
            }
        }
        public static string Azure_FileNotFound_TS {
            get {
                return ResourceManager.GetString("Azure_FileNotFound_TS", resourceCulture);
            }
        }
        public static string AzureErrorWhileProcessing {
            get {
                return ResourceManager.GetString("AzureErrorWhileProcessing", resourceCulture);
            }
        }
        public static string AzureImmutabilitySupportDisabled {
            get {
                return ResourceManager.GetString("AzureImmutabilitySupportDisabled", resourceCulture);
            }
        }
        public static string AzureImmutabilitySupportDisabled_SOL {
            get {
                return ResourceManager.GetString("AzureImmutabilitySupportDisabled_SOL", resourceCulture);
            }
        }
        public static string AzureInvalidConnectionString {
            get {
                return ResourceManager.GetString("AzureInvalidConnectionString", resourceCulture);
            }
        }
        public static string AzureInvalidConnectionString_SOL {
            get {
                return ResourceManager.GetString("AzureInvalidConnectionString_SOL", resourceCulture);
            }
        }
        public static string AzureInvalidContianerName {
            get {
                return ResourceManager.GetString("AzureInvalidContianerName", resourceCulture);
            }
        }
        public static string AzureInvalidContianerName_SOL {
            get {
                return ResourceManager.GetString("AzureInvalidContianerName_SOL", resourceCulture);
            }
        }
        public static string AzureNotSupported {
            get {
                return ResourceManager.GetString("AzureNotSupported", resourceCulture);
            }
        }
        public static string AzureRedundancyTypeNotSupported {
            get {
                return ResourceManager.GetString("AzureRedundancyTypeNotSupported", resourceCulture);
            }
        }
        public static string AzureRedundancyTypeNotSupported_SOL {
            get {
                return ResourceManager.GetString("AzureRedundancyTypeNotSupported_SOL", resourceCulture);
            }
        }
        public static string AzureRedundancyTypeNotSupported_TS {
            get {
                return ResourceManager.GetString("AzureRedundancyTypeNotSupported_TS", resourceCulture);
            }
        }
        public static string AzureTimeBasedRetentionPolicyEnabled {
            get {
                return ResourceManager.GetString("AzureTimeBasedRetentionPolicyEnabled", resourceCulture);
            }
        }
        public static string AzureTimeBasedRetentionPolicyEnabled_SOL {
            get {
                return ResourceManager.GetString("AzureTimeBasedRetentionPolicyEnabled_SOL", resourceCulture);
            }
        }
        public static string AzureVersioningEnabled {
            get {
                return ResourceManager.GetString("AzureVersioningEnabled", resourceCulture);
            }
        }
        public static string AzureVersioningEnabled_SOL {
            get {
                return ResourceManager.GetString("AzureVersioningEnabled_SOL", resourceCulture);
            }
        }
        public static string BackblazeConnectionForbidden {
            get {
                return ResourceManager.GetString("BackblazeConnectionForbidden", resourceCulture);
            }
        }
        public static string BackblazeConnectionForbidden_SOL {
            get {
                return ResourceManager.GetString("BackblazeConnectionForbidden_SOL", resourceCulture);
            }
        }
        public static string BackblazeObjectlockingEnabled {
            get {
                return ResourceManager.GetString("BackblazeObjectlockingEnabled", resourceCulture);
            }
        }
        public static string BackblazeObjectlockingEnabled_SOL {
            get {
                return ResourceManager.GetString("BackblazeObjectlockingEnabled_SOL", resourceCulture);
            }
        }
        public static string BlockHeaderCheckFailed {
            get {
                return ResourceManager.GetString("BlockHeaderCheckFailed", resourceCulture);
            }
        }
        public static string BlockHeaderMismatchExpectedValue {
            get {
                return ResourceManager.GetString("BlockHeaderMismatchExpectedValue", resourceCulture);
            }
        }
        public static string BlockHeaderMismatchExpectedValue_SHOW {
            get {
                return ResourceManager.GetString("BlockHeaderMismatchExpectedValue_SHOW", resourceCulture);
            }
        }
        public static string BlockTruncatedPayload {
            get {
                return ResourceManager.GetString("BlockTruncatedPayload", resourceCulture);
            }
        }
        public static string BlockTruncatedPayload_SOL {
            get {
                return ResourceManager.GetString("BlockTruncatedPayload_SOL", resourceCulture);
            }
        }
        public static string BlockTruncatedPayload_TS {
            get {
                return ResourceManager.GetString("BlockTruncatedPayload_TS", resourceCulture);
            }
        }
        public static string CannotAccessToLinkMergedPath {
            get {
                return ResourceManager.GetString("CannotAccessToLinkMergedPath", resourceCulture);
            }
        }
        public static string CannotAccessToLinkMergedPath_SHOW {
            get {
                return ResourceManager.GetString("CannotAccessToLinkMergedPath_SHOW", resourceCulture);
            }
        }
        public static string CannotWriteToLinkMerged {
            get {
                return ResourceManager.GetString("CannotWriteToLinkMerged", resourceCulture);
            }
        }
        public static string CannotWriteToLinkMerged_SOL {
            get {
                return ResourceManager.GetString("CannotWriteToLinkMerged_SOL", resourceCulture);
            }
        }
        public static string CloudInvalidData {
            get {
                return ResourceManager.GetString("CloudInvalidData", resourceCulture);
            }
        }
        public static string CloudInvalidData_SOL {
            get {
                return ResourceManager.GetString("CloudInvalidData_SOL", resourceCulture);
            }
        }
        public static string CloudServerTimeDiscrepancy {
            get {
                return ResourceManager.GetString("CloudServerTimeDiscrepancy", resourceCulture);
            }
        }
        public static string CloudServerTimeDiscrepancy_SOL {
            get {
                return ResourceManager.GetString("CloudServerTimeDiscrepancy_SOL", resourceCulture);
            }
        }
        public static string CorruptedDataBlocks {
            get {
                return ResourceManager.GetString("CorruptedDataBlocks", resourceCulture);
            }
        }
        public static string CorruptedDataBlocks_SOL {
            get {
                return ResourceManager.GetString("CorruptedDataBlocks_SOL", resourceCulture);
            }
        }
        public static string CorruptedLockData {
            get {
                return ResourceManager.GetString("CorruptedLockData", resourceCulture);
            }
        }
        public static string CorruptedLockData_SOL {
            get {
                return ResourceManager.GetString("CorruptedLockData_SOL", resourceCulture);
            }
        }
        public static string CorruptedLockData_TS {
            get {
                return ResourceManager.GetString("CorruptedLockData_TS", resourceCulture);
            }
        }
        public static string ErrorOpeningPPF {
            get {
                return ResourceManager.GetString("ErrorOpeningPPF", resourceCulture);
            }
        }
        public static string ErrorOpeningPPF_SOL {
            get {
                return ResourceManager.GetString("ErrorOpeningPPF_SOL", resourceCulture);
            }
        }
        public static string FailedToDeleteFile {
            get {
                return ResourceManager.GetString("FailedToDeleteFile", resourceCulture);
            }
        }
        public static string FailedToDeleteFile_SOL {
            get {
                return ResourceManager.GetString("FailedToDeleteFile_SOL", resourceCulture);
            }
        }
        public static string FailedToOpenOrCreatePPF {
            get {
                return ResourceManager.GetString("FailedToOpenOrCreatePPF", resourceCulture);
            }
        }
        public static string FailedToOpenOrCreatePPF_SOL {
            get {
                return ResourceManager.GetString("FailedToOpenOrCreatePPF_SOL", resourceCulture);
            }
        }
        public static string FailedToOpenTrackingFile {
            get {
                return ResourceManager.GetString("FailedToOpenTrackingFile", resourceCulture);
            }
        }
        public static string FailedToOpenTrackingFile_SOL {
            get {
                return ResourceManager.GetString("FailedToOpenTrackingFile_SOL", resourceCulture);
            }
        }
        public static string FailedToPutFile {
            get {
                return ResourceManager.GetString("FailedToPutFile", resourceCulture);
            }
        }
        public static string FailedToPutFile_SOL {
            get {
                return ResourceManager.GetString("FailedToPutFile_SOL", resourceCulture);
            }
        }
        public static string FailedToTrackFile {
            get {
                return ResourceManager.GetString("FailedToTrackFile", resourceCulture);
            }
        }
        public static string FailedToTrackFile_TS {
            get {
                return ResourceManager.GetString("FailedToTrackFile_TS", resourceCulture);
            }
        }
        public static string FailedWhileRebuildingDedupServiceDatabase {
            get {
                return ResourceManager.GetString("FailedWhileRebuildingDedupServiceDatabase", resourceCulture);
            }
        }
        public static string FailedWhileRebuildingDedupServiceDatabase_SOL {
            get {
                return ResourceManager.GetString("FailedWhileRebuildingDedupServiceDatabase_SOL", resourceCulture);
            }
        }
        public static string FailedWhileRebuildingDedupServiceDatabase_TS {
            get {
                return ResourceManager.GetString("FailedWhileRebuildingDedupServiceDatabase_TS", resourceCulture);
            }
        }
        public static string FileInTheWay {
            get {
                return ResourceManager.GetString("FileInTheWay", resourceCulture);
            }
        }
        public static string FileInTheWay_SOL {
            get {
                return ResourceManager.GetString("FileInTheWay_SOL", resourceCulture);
            }
        }
        public static string FileIsCorrupted {
            get {
                return ResourceManager.GetString("FileIsCorrupted", resourceCulture);
            }
        }
        public static string FileIsCorrupted_SOL {
            get {
                return ResourceManager.GetString("FileIsCorrupted_SOL", resourceCulture);
            }
        }
        public static string FileIsCorrupted_TS {
            get {
                return ResourceManager.GetString("FileIsCorrupted_TS", resourceCulture);
            }
        }
        public static string FileIsLegacy {
            get {
                return ResourceManager.GetString("FileIsLegacy", resourceCulture);
            }
        }
        public static string FileNotFound {
            get {
                return ResourceManager.GetString("FileNotFound", resourceCulture);
            }
        }
        public static string FileNotFound_SOL {
            get {
                return ResourceManager.GetString("FileNotFound_SOL", resourceCulture);
            }
        }
        public static string FileNotTracked {
            get {
                return ResourceManager.GetString("FileNotTracked", resourceCulture);
            }
        }
        public static string FileNotTracked_TS {
            get {
                return ResourceManager.GetString("FileNotTracked_TS", resourceCulture);
            }
        }
        public static string FileRequiresResync {
            get {
                return ResourceManager.GetString("FileRequiresResync", resourceCulture);
            }
        }
        public static string FipsNotSupported {
            get {
                return ResourceManager.GetString("FipsNotSupported", resourceCulture);
            }
        }
        public static string FipsNotSupported_SOL {
            get {
                return ResourceManager.GetString("FipsNotSupported_SOL", resourceCulture);
            }
        }
        public static string FipsNotSupported_TS {
            get {
                return ResourceManager.GetString("FipsNotSupported_TS", resourceCulture);
            }
        }
        public static string FipsNotSupported_URL {
            get {
                return ResourceManager.GetString("FipsNotSupported_URL", resourceCulture);
            }
        }
        public static string InstallationDetailsUnsupportedTargetLocation {
            get {
                return ResourceManager.GetString("InstallationDetailsUnsupportedTargetLocation", resourceCulture);
            }
        }
        public static string InstallationDetailsUnsupportedTargetLocation_SOL {
            get {
                return ResourceManager.GetString("InstallationDetailsUnsupportedTargetLocation_SOL", resourceCulture);
            }
        }
        public static string LinkSoloDecompressionFailed {
            get {
                return ResourceManager.GetString("LinkSoloDecompressionFailed", resourceCulture);
            }
        }
        public static string LinkSoloDecompressionFailed_SHOW {
            get {
                return ResourceManager.GetString("LinkSoloDecompressionFailed_SHOW", resourceCulture);
            }
        }
        public static string LockChecksumMismatch {
            get {
                return ResourceManager.GetString("LockChecksumMismatch", resourceCulture);
            }
        }
        public static string LockChecksumMismatch_SOL {
            get {
                return ResourceManager.GetString("LockChecksumMismatch_SOL", resourceCulture);
            }
        }
        public static string LockChecksumMismatch_TS {
            get {
                return ResourceManager.GetString("LockChecksumMismatch_TS", resourceCulture);
            }
        }
        public static string MissingPPFs {
            get {
                return ResourceManager.GetString("MissingPPFs", resourceCulture);
            }
        }
        public static string MissingPPFs_SOL {
            get {
                return ResourceManager.GetString("MissingPPFs_SOL", resourceCulture);
            }
        }
        public static string OriginFileChecksumMismatch {
            get {
                return ResourceManager.GetString("OriginFileChecksumMismatch", resourceCulture);
            }
        }
        public static string PPFReadError {
            get {
                return ResourceManager.GetString("PPFReadError", resourceCulture);
            }
        }
        public static string PPFVerifyTreatedChecksumFailed {
            get {
                return ResourceManager.GetString("PPFVerifyTreatedChecksumFailed", resourceCulture);
            }
        }
        public static string PPFVerifyTreatedChecksumFailed_SOL {
            get {
                return ResourceManager.GetString("PPFVerifyTreatedChecksumFailed_SOL", resourceCulture);
            }
        }
        public static string PPFVerifyTreatedChecksumFailed_TS {
            get {
                return ResourceManager.GetString("PPFVerifyTreatedChecksumFailed_TS", resourceCulture);
            }
        }
        public static string PrevChecksumMismatch {
            get {
                return ResourceManager.GetString("PrevChecksumMismatch", resourceCulture);
            }
        }
        public static string PrevChecksumMismatch_SOL {
            get {
                return ResourceManager.GetString("PrevChecksumMismatch_SOL", resourceCulture);
            }
        }
        public static string PrevInterimVersionMismatch {
            get {
                return ResourceManager.GetString("PrevInterimVersionMismatch", resourceCulture);
            }
        }
        public static string PrevInterimVersionMismatch_SOL {
            get {
                return ResourceManager.GetString("PrevInterimVersionMismatch_SOL", resourceCulture);
            }
        }
        public static string PrevInterimVersionMismatch_TS {
            get {
                return ResourceManager.GetString("PrevInterimVersionMismatch_TS", resourceCulture);
            }
        }
        public static string PrevLockChecksumReadError {
            get {
                return ResourceManager.GetString("PrevLockChecksumReadError", resourceCulture);
            }
        }
        public static string RebuildOfDedupServiceFailed {
            get {
                return ResourceManager.GetString("RebuildOfDedupServiceFailed", resourceCulture);
            }
        }
        public static string RebuildOfDedupServiceFailed_SOL {
            get {
                return ResourceManager.GetString("RebuildOfDedupServiceFailed_SOL", resourceCulture);
            }
        }
        public static string RebuildOfDedupServiceFailed_TS {
            get {
                return ResourceManager.GetString("RebuildOfDedupServiceFailed_TS", resourceCulture);
            }
        }
        public static string RebulidRequiredButPostponed {
            get {
                return ResourceManager.GetString("RebulidRequiredButPostponed", resourceCulture);
            }
        }
        public static string RebulidRequiredButPostponed_SOL {
            get {
                return ResourceManager.GetString("RebulidRequiredButPostponed_SOL", resourceCulture);
            }
        }
        public static string S3BucketLifecycleNotDefault {
            get {
                return ResourceManager.GetString("S3BucketLifecycleNotDefault", resourceCulture);
            }
        }
        public static string S3BucketLifecycleNotDefault_SOL {
            get {
                return ResourceManager.GetString("S3BucketLifecycleNotDefault_SOL", resourceCulture);
            }
        }
        public static string S3BucketLifecycleNotLastVersionOnly {
            get {
                return ResourceManager.GetString("S3BucketLifecycleNotLastVersionOnly", resourceCulture);
            }
        }
        public static string S3BucketLifecycleNotLastVersionOnly_SOL {
            get {
                return ResourceManager.GetString("S3BucketLifecycleNotLastVersionOnly_SOL", resourceCulture);
            }
        }
        public static string S3BucketVersioningDisabled {
            get {
                return ResourceManager.GetString("S3BucketVersioningDisabled", resourceCulture);
            }
        }
        public static string S3BucketVersioningDisabled_SOL {
            get {
                return ResourceManager.GetString("S3BucketVersioningDisabled_SOL", resourceCulture);
            }
        }
        public static string S3BucketVersioningEnabled {
            get {
                return ResourceManager.GetString("S3BucketVersioningEnabled", resourceCulture);
            }
        }
        public static string S3BucketVersioningEnabled_SOL {
            get {
                return ResourceManager.GetString("S3BucketVersioningEnabled_SOL", resourceCulture);
            }
        }
        public static string S3InvalidBucketName {
            get {
                return ResourceManager.GetString("S3InvalidBucketName", resourceCulture);
            }
        }
        public static string S3InvalidBucketName_SOL {
            get {
                return ResourceManager.GetString("S3InvalidBucketName_SOL", resourceCulture);
            }
        }
        public static string S3InvalidCredentials {
            get {
                return ResourceManager.GetString("S3InvalidCredentials", resourceCulture);
            }
        }
        public static string S3InvalidCredentials_SOL {
            get {
                return ResourceManager.GetString("S3InvalidCredentials_SOL", resourceCulture);
            }
        }
        public static string S3InvalidRegion {
            get {
                return ResourceManager.GetString("S3InvalidRegion", resourceCulture);
            }
        }
        public static string S3InvalidRegion_SOL {
            get {
                return ResourceManager.GetString("S3InvalidRegion_SOL", resourceCulture);
            }
        }
        public static string S3MFADeleteEnabled {
            get {
                return ResourceManager.GetString("S3MFADeleteEnabled", resourceCulture);
            }
        }
        public static string S3MFADeleteEnabled_SOL {
            get {
                return ResourceManager.GetString("S3MFADeleteEnabled_SOL", resourceCulture);
            }
        }
        public static string S3ObjectLockingDisabled {
            get {
                return ResourceManager.GetString("S3ObjectLockingDisabled", resourceCulture);
            }
        }
        public static string S3ObjectLockingDisabled_SOL {
            get {
                return ResourceManager.GetString("S3ObjectLockingDisabled_SOL", resourceCulture);
            }
        }
        public static string TestConnectionDeleteError {
            get {
                return ResourceManager.GetString("TestConnectionDeleteError", resourceCulture);
            }
        }
        public static string TestConnectionDeleteError_SOL {
            get {
                return ResourceManager.GetString("TestConnectionDeleteError_SOL", resourceCulture);
            }
        }
        public static string TestConnectionUnexpectedError {
            get {
                return ResourceManager.GetString("TestConnectionUnexpectedError", resourceCulture);
            }
        }
    }
}
