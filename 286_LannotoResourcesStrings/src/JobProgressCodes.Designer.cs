namespace Lannoto.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class JobProgressCodes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal JobProgressCodes() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Resources.Strings.JobProgressCodes", typeof(JobProgressCodes).Assembly);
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
        
        public static string ABORTING {
            get {
                return ResourceManager.GetString("ABORTING", resourceCulture);
            }
        }
        
        public static string BACKING_UP {
            get {
                return ResourceManager.GetString("BACKING_UP", resourceCulture);
            }
        }
        
        public static string BACKUP {
            get {
                return ResourceManager.GetString("BACKUP", resourceCulture);
            }
        }
        
        public static string BATCHING {
            get {
                return ResourceManager.GetString("BATCHING", resourceCulture);
            }
        }
        
        public static string CHECKINGCHANGEDDATA {
            get {
                return ResourceManager.GetString("CHECKINGCHANGEDDATA", resourceCulture);
            }
        }
        
        public static string COMPLETED {
            get {
                return ResourceManager.GetString("COMPLETED", resourceCulture);
            }
        }
        
        public static string COMPLETING {
            get {
                return ResourceManager.GetString("COMPLETING", resourceCulture);
            }
        }
        
        public static string COMPLETINGRESTORE {
            get {
                return ResourceManager.GetString("COMPLETINGRESTORE", resourceCulture);
            }
        }

        public static string CONFIGBACKUP {
            get {
                return ResourceManager.GetString("CONFIGBACKUP", resourceCulture);
            }
        }
        
        public static string CONNECTING {
            get {
                return ResourceManager.GetString("CONNECTING", resourceCulture);
            }
        }
        
        public static string CONNECTINGTOSUBAGENT {
            get {
                return ResourceManager.GetString("CONNECTINGTOSUBAGENT", resourceCulture);
            }
        }

        public static string Delta {
            get {
                return ResourceManager.GetString("Delta", resourceCulture);
            }
        }
        
        public static string DeltaCbt {
            get {
                return ResourceManager.GetString("DeltaCbt", resourceCulture);
            }
        }

        public static string FinalizingFile {
            get {
                return ResourceManager.GetString("FinalizingFile", resourceCulture);
            }
        }
        
        public static string FIRST_BACKUP {
            get {
                return ResourceManager.GetString("FIRST_BACKUP", resourceCulture);
            }
        }
        
        public static string FREESPACE {
            get {
                return ResourceManager.GetString("FREESPACE", resourceCulture);
            }
        }
        
        public static string FullDelta {
            get {
                return ResourceManager.GetString("FullDelta", resourceCulture);
            }
        }
        
        public static string FullDeltaOffsite {
            get {
                return ResourceManager.GetString("FullDeltaOffsite", resourceCulture);
            }
        }
        
        public static string GROUPIDLE {
            get {
                return ResourceManager.GetString("GROUPIDLE", resourceCulture);
            }
        }
        
        public static string INLINERETENTION {
            get {
                return ResourceManager.GetString("INLINERETENTION", resourceCulture);
            }
        }
        
        public static string INSTANTBOOT {
            get {
                return ResourceManager.GetString("INSTANTBOOT", resourceCulture);
            }
        }
        
        public static string MERGING {
            get {
                return ResourceManager.GetString("MERGING", resourceCulture);
            }
        }
        
        public static string MIGRATING {
            get {
                return ResourceManager.GetString("MIGRATING", resourceCulture);
            }
        }
        
        public static string MIGRATINGCHECK {
            get {
                return ResourceManager.GetString("MIGRATINGCHECK", resourceCulture);
            }
        }
        
        public static string OFFSITEBACKUP {
            get {
                return ResourceManager.GetString("OFFSITEBACKUP", resourceCulture);
            }
        }
        
        public static string OFFSITERESTORE {
            get {
                return ResourceManager.GetString("OFFSITERESTORE", resourceCulture);
            }
        }
        
        public static string PENDING {
            get {
                return ResourceManager.GetString("PENDING", resourceCulture);
            }
        }
        
        public static string PREPARING {
            get {
                return ResourceManager.GetString("PREPARING", resourceCulture);
            }
        }
        
        public static string PreparingFile {
            get {
                return ResourceManager.GetString("PreparingFile", resourceCulture);
            }
        }
        
        public static string ProcessingFile {
            get {
                return ResourceManager.GetString("ProcessingFile", resourceCulture);
            }
        }
        
        public static string QUEUED {
            get {
                return ResourceManager.GetString("QUEUED", resourceCulture);
            }
        }
        
        public static string QUEUEDSUBAGENT {
            get {
                return ResourceManager.GetString("QUEUEDSUBAGENT", resourceCulture);
            }
        }
        
        public static string REBUILD {
            get {
                return ResourceManager.GetString("REBUILD", resourceCulture);
            }
        }
        
        public static string REBUILDCHECK {
            get {
                return ResourceManager.GetString("REBUILDCHECK", resourceCulture);
            }
        }
        
        public static string Rebuilding {
            get {
                return ResourceManager.GetString("Rebuilding", resourceCulture);
            }
        }
        
        public static string RebuildingCbt {
            get {
                return ResourceManager.GetString("RebuildingCbt", resourceCulture);
            }
        }
        
        public static string REBUILDWAIT {
            get {
                return ResourceManager.GetString("REBUILDWAIT", resourceCulture);
            }
        }

        public static string RELEASINGVSS {
            get {
                return ResourceManager.GetString("RELEASINGVSS", resourceCulture);
            }
        }

        public static string REMOVEDFROMLIST {
            get {
                return ResourceManager.GetString("REMOVEDFROMLIST", resourceCulture);
            }
        }
        
        public static string REPLICATIONSEEDCHECK {
            get {
                return ResourceManager.GetString("REPLICATIONSEEDCHECK", resourceCulture);
            }
        }
        
        public static string REPLICATIONSEEDFINALISING {
            get {
                return ResourceManager.GetString("REPLICATIONSEEDFINALISING", resourceCulture);
            }
        }
        
        public static string REPLICATIONSEEDING {
            get {
                return ResourceManager.GetString("REPLICATIONSEEDING", resourceCulture);
            }
        }
        
        public static string RESTORE {
            get {
                return ResourceManager.GetString("RESTORE", resourceCulture);
            }
        }
        
        public static string RESTORING_DATA {
            get {
                return ResourceManager.GetString("RESTORING_DATA", resourceCulture);
            }
        }
        
        public static string RESTORINGDATA {
            get {
                return ResourceManager.GetString("RESTORINGDATA", resourceCulture);
            }
        }
        
        public static string RestoringFile {
            get {
                return ResourceManager.GetString("RestoringFile", resourceCulture);
            }
        }
        
        public static string RestoringFileOffsite {
            get {
                return ResourceManager.GetString("RestoringFileOffsite", resourceCulture);
            }
        }
        
        public static string RETAIN {
            get {
                return ResourceManager.GetString("RETAIN", resourceCulture);
            }
        }
        
        public static string RETENTION {
            get {
                return ResourceManager.GetString("RETENTION", resourceCulture);
            }
        }
        
        public static string RETENTIONWAITING {
            get {
                return ResourceManager.GetString("RETENTIONWAITING", resourceCulture);
            }
        }
        
        public static string RETRY_SHADOW_COPY {
            get {
                return ResourceManager.GetString("RETRY_SHADOW_COPY", resourceCulture);
            }
        }
        
        public static string ROLLBACK {
            get {
                return ResourceManager.GetString("ROLLBACK", resourceCulture);
            }
        }
        
        public static string RUNNING {
            get {
                return ResourceManager.GetString("RUNNING", resourceCulture);
            }
        }
        
        public static string Scanning {
            get {
                return ResourceManager.GetString("Scanning", resourceCulture);
            }
        }
        
        public static string SHADOW_COPY {
            get {
                return ResourceManager.GetString("SHADOW_COPY", resourceCulture);
            }
        }
        
        public static string SHADOW_COPY_QUEUED {
            get {
                return ResourceManager.GetString("SHADOW_COPY_QUEUED", resourceCulture);
            }
        }

        public static string SimpleCopy {
            get {
                return ResourceManager.GetString("SimpleCopy", resourceCulture);
            }
        }
        
        public static string SimpleCopyOffsite {
            get {
                return ResourceManager.GetString("SimpleCopyOffsite", resourceCulture);
            }
        }
        
        public static string SimpleRestore {
            get {
                return ResourceManager.GetString("SimpleRestore", resourceCulture);
            }
        }
        
        public static string SNAPSHOTQUEUED {
            get {
                return ResourceManager.GetString("SNAPSHOTQUEUED", resourceCulture);
            }
        }
        
        public static string STARTINGBACKUPSESSION {
            get {
                return ResourceManager.GetString("STARTINGBACKUPSESSION", resourceCulture);
            }
        }
        
        public static string STEP1OF2 {
            get {
                return ResourceManager.GetString("STEP1OF2", resourceCulture);
            }
        }
        
        public static string STEP2OF2 {
            get {
                return ResourceManager.GetString("STEP2OF2", resourceCulture);
            }
        }
        
        public static string TRANSFERRING {
            get {
                return ResourceManager.GetString("TRANSFERRING", resourceCulture);
            }
        }
        
        public static string TRANSFERRINGDATA {
            get {
                return ResourceManager.GetString("TRANSFERRINGDATA", resourceCulture);
            }
        }
        
        public static string TransferringFile {
            get {
                return ResourceManager.GetString("TransferringFile", resourceCulture);
            }
        }
        
        public static string UPDATING_DATA {
            get {
                return ResourceManager.GetString("UPDATING_DATA", resourceCulture);
            }
        }
        
        public static string VERFIYAFFECTEDVM {
            get {
                return ResourceManager.GetString("VERFIYAFFECTEDVM", resourceCulture);
            }
        }
        
        public static string VERIFICATIONOP {
            get {
                return ResourceManager.GetString("VERIFICATIONOP", resourceCulture);
            }
        }
        
        public static string VERIFYING {
            get {
                return ResourceManager.GetString("VERIFYING", resourceCulture);
            }
        }
        
        public static string VERIFYINGDATA {
            get {
                return ResourceManager.GetString("VERIFYINGDATA", resourceCulture);
            }
        }
        
        public static string VerifyingFile {
            get {
                return ResourceManager.GetString("VerifyingFile", resourceCulture);
            }
        }
        
        public static string WAITINGFORACTIVESESSION {
            get {
                return ResourceManager.GetString("WAITINGFORACTIVESESSION", resourceCulture);
            }
        }
        
        public static string WAITINGFORAOSRETENTION {
            get {
                return ResourceManager.GetString("WAITINGFORAOSRETENTION", resourceCulture);
            }
        }
        
        public static string WAITINGFORAZURERETENTION {
            get {
                return ResourceManager.GetString("WAITINGFORAZURERETENTION", resourceCulture);
            }
        }
        
        public static string WAITINGFOREXCLUSIVEOP {
            get {
                return ResourceManager.GetString("WAITINGFOREXCLUSIVEOP", resourceCulture);
            }
        }
        
        public static string WAITINGFORHEALTHMON {
            get {
                return ResourceManager.GetString("WAITINGFORHEALTHMON", resourceCulture);
            }
        }
        
        public static string WAITINGFORS3RETENTION {
            get {
                return ResourceManager.GetString("WAITINGFORS3RETENTION", resourceCulture);
            }
        }
        
        public static string WorkingFile {
            get {
                return ResourceManager.GetString("WorkingFile", resourceCulture);
            }
        }
    }
}
