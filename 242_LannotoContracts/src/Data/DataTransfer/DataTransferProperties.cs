using System;
using System.IO;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Container for the groups of settings that describe one transfer. Only the nested types
    /// marked DataContract are sent between client and server.
    /// </summary>
    public class DataTransferProperties
    {
        #region All files, both stream and non-stream-based

        /// <summary>
        /// Not a data contract, so it is never serialized. The streams held here are local to the
        /// process that opened them.
        /// </summary>
        public class Files
        {
            public string OriginalSourceFile { get; set; }

            public string SourceFile { get; set; }

            public string PrimaryBackupFile { get; set; }

            public string OffsiteBackupFile { get; set; }

            public string RestoreFile { get; set; }

            /// <summary>
            /// Callers own the lifetime of these streams. Nothing here disposes them.
            /// </summary>
            public Stream SourceStream { get; set; }

            public Stream RestoreStream { get; set; }
        }

        /// <summary>
        /// All members are nullable, so null means "not set". The default DateTime value does not
        /// play that role.
        /// </summary>
        [DataContract]
        public class Timestamps
        {
            /// <summary>
            /// Indicates if the operation should use timestamps for versioning
            /// </summary>
            [DataMember]
            public bool UseTimestamps { get; set; }

            /// <summary>
            /// If using timestamps, these are used to transform the existing versioned file into the new one (the new one will have the latest timestamp).  These should be updated after every operation.
            /// </summary>
            [DataMember]
            public DateTime? OperationTimestamp { get; set; }
            /// <summary>
            /// If using timestamps, this is the most recent version the operation is operating on.
            /// This timestamp is somewhat more abstract than the above as a new operation may only wish to "modify" an older version of the file and thus cannot rely on the operation timestamp being the same.
            /// This is used to detect concurrent modifications.  This should be updated after every operation.
            /// </summary>
            [DataMember]
            public DateTime? VersionTimestamp { get; set; }

            #region File Transfer Specific
            /// <summary>
            /// These are used for Primary backup file operation - file refers to the file that is the delta merged so far.
            /// </summary>
            [DataMember]
            public DateTime? PreviousTimestampBackupPrimary { get; set; }
            /// <summary>
            /// Partner of PreviousTimestampBackupPrimary.
            /// </summary>
            [DataMember]
            public DateTime? PreviousTimestampFilePrimary { get; set; }

            /// <summary>
            /// These are used for Offsite backup file operation - file refers to the file that is the offsite copy in non-delta format.
            /// </summary>
            [DataMember]
            public DateTime? PreviousTimestampBackupOffsite { get; set; }
            /// <summary>
            /// Partner of PreviousTimestampBackupOffsite.
            /// </summary>
            [DataMember]
            public DateTime? PreviousTimestampFileOffsite { get; set; }

            /// <summary>
            /// This timestamp stores the exact timestamp of the backup version that should be created on the destination host (restored/verified).
            /// Verification and restore use this timestamp to know what version to fetch.
            /// </summary>
            [DataMember]
            public DateTime? RetentionTimestampDtRestore { get; set; }
            #endregion
        }

        #endregion

        #region File operations related for stream and non-stream
        /// <summary>
        /// Treatments for each copy, plus the shared password. The password is a data member, so it
        /// is serialized along with the rest.
        /// </summary>
        [DataContract]
        public class Treatments
        {
            /// <summary>
            /// The treatment the primary backup is (would be) subject to (after any operation given to the transfer client finishes).
            /// </summary>
            [DataMember]
            public Treatment.TreatmentType PrimaryTreatment { get; set; }

            /// <summary>
            /// The treatment the offsite backup is (would be) subject to (after any operation given to the transfer client finishes).
            /// </summary>
            [DataMember]
            public Treatment.TreatmentType OffsiteTreatment { get; set; }

            /// <summary>
            /// The treatment the restore is (would be) subject to (after any operation given to the transfer client finishes).
            /// </summary>
            [DataMember]
            public Treatment.TreatmentType RestoreTreatment { get; set; }

            /// <summary>
            /// The password used for all backups & restores on the transfer client
            /// </summary>
            [DataMember]
            public string Password { get; set; }
        }

        /// <summary>
        /// This is stuff that is not serializable and will be set on the instance that handles it. (probably won't be used for anything either...)
        /// </summary>
        public class WcfOptions
        {
            /// <summary>
            /// None of these members are serialized. They are filled on the instance that handles
            /// the transfer.
            /// </summary>
            public bool ServerSide { get; set; }
            /// <summary>
            /// This field has no initializer, so it stays null until assigned.
            /// </summary>
            public Config.ServerBackupLocation ServerBackupLocation;

            /// <summary>
            /// Created eagerly so callers can set connection fields without a null check.
            /// </summary>
            public Config.ConnectionDetail WanConnectionDetails = new Config.ConnectionDetail();

            //Used for UL retention
            public string SessionId = "";
            /// <summary>
            /// Empty string, not null, marks these as unset.
            /// </summary>
            public string VmId = "";
            public string FileId = "";

            /// <summary>
            /// Callback queue used to push data to the client. It is null unless assigned.
            /// </summary>
            public Lannoto.Contracts.Interfaces.RemoteDataTransfer.IRemoteDataTransferDownloadQueue PushToClient;

            /// <summary>
            /// Flag for remote data transfer get-size operation
            /// </summary>
            public bool SizeCheckOnly;
        }

        /// <summary>
        /// Tuning and logging switches for a transfer.
        /// </summary>
        [DataContract]
        public class Details
        {
            /// <summary>
            /// If >0, this will throttle transfer to a maximum speed ONLY IF data transfer is carried out over a remote (WAN/internet) channel.
            /// </summary>
            [DataMember]
            public int Throttle { get; set; }

            /// <summary>
            /// Number of times to split the delta before processing so as to avoid disk space issues. Default should be 1.
            /// </summary>
            [DataMember]
            public int Splitcount { get; set; }

            /// <summary>
            /// Instructs to bypass the free space check and in effect disable any disk usage per file gathering operations.
            /// Should only be used as immediate workaround option where data treatment is off.
            /// </summary>
            [DataMember]
            public bool OverrideFreeSpace { get; set; }

            /// <summary>
            /// Little bit of a misnomer in that this flag actually enables progress messages to be logged into the underlying Progress logging object provided through the factory to the datatransferclient.
            /// </summary>
            [DataMember]
            public bool ProgressDebugLogging { get; set; }

            /// <summary>
            /// Little bit of a misnomer, but this turns error and warning logging for most use cases into a much more verbose setting for most types of inbuilt logging messages.
            /// </summary>
            [DataMember]
            public bool TransferDebugLogging { get; set; }

            /// <summary>
            /// This is a nuclear debug option that, when activiated, will spew out alot of debugging messages to the logs of both v7 & mks, including for example tcps opcode logging to the DEBUG & UL MKS logs, which makes it very verbose as the number of opcodes is quite large.
            /// </summary>
            [DataMember]
            public bool DebugVerification { get; set; }

            // Clearly indication CSV operation
            [DataMember]
            public bool SourceIsCsv { get; set; }

            /// <summary>
            /// Free space in bytes, presumably. The shown code does not enforce any unit.
            /// </summary>
            [DataMember]
            public long DatastoreFreeSpace { get; set; }
        }

        /// <summary>
        /// Public fields, not properties. Several flags can be set together, and no check here
        /// keeps them consistent.
        /// </summary>
        [DataContract]
        public class Options
        {
            /// <summary>
            /// If this is a restore operation
            /// </summary>
            [DataMember]
            public bool Restore;

            /// <summary>
            /// If this is a full verification operation (as opposed to a restore which can be similar)
            /// </summary>
            [DataMember]
            public bool Verification;

            /// <summary>
            /// If this is a sandboxed verification operation (a full verification done without the need for the dump file)
            /// </summary>
            [DataMember]
            public bool SandboxVerification;

            /// <summary>
            /// True when operating at an offsite level (low disk space machines, special considerations needed [UNC calls & speculative limit check]).
            /// </summary>
            [DataMember]
            public bool Offsite;

            /// <summary>
            /// Backups are if this flag is false, if there is reverse delta, restore is true, or verification without restore (that path never uses reverse delta, so if it doesn't appear it in no part of the code and thus there is no use for it) is true.
            /// </summary>
            [DataMember]
            public bool ReverseDelta;

            /// <summary>
            /// Self explanatory - if this flag is true this is a full backup
            /// </summary>
            [DataMember]
            public bool FullBackup;

            /// <summary>
            /// Self explanatory - if this flag is true this is the first backup
            /// </summary>
            [DataMember]
            public bool FirstBackup;

            /// <summary>
            /// Self explanatory - if this flag is true, the backup using cbt scan recommends default flr settings for solutions that allow this.
            /// </summary>
            [DataMember]
            public bool Flr;

            /// <summary>
            /// This options is required by Ultimate SDK and allows to perform FullBackup with FLR with supported levels of disk space on DataStore
            /// </summary>
            [DataMember]
            public bool Express;

            /// <summary>
            /// No explanation is given for this flag, and the shown code does not use it.
            /// </summary>
            [DataMember]
            public bool IncrementalCbt;

            /// <summary>
            /// Capability flag passed along with the other options.
            /// </summary>
            [DataMember]
            public bool QcdaSupported;
        }
        #endregion

        /// <summary>
        /// Every group is created at construction for local use. WCF deserialization skips field
        /// initializers, so a group missing from the message is null on the receiving side.
        /// </summary>
        [DataContract]
        public class FileNames
        {
            /// <summary>
            /// All paths to the files that are needed from the source.
            /// </summary>
            [DataMember]
            public SourceFiles Source = new SourceFiles();

            /// <summary>
            /// All the paths to local backup files, as well as the local temp path where files for backup are created and where all db files are created.  Some operations may create a backup in separate locations by setting this file.
            /// </summary>
            [DataMember]
            public PrimaryFiles Primary = new PrimaryFiles();

            /// <summary>
            /// All paths to the files that are needed at offsite level, as well as the offsite temp path where files for backup are transferred to and where all db files are created.  Some operations may operate at an offsite level in a mode that is different from the default (which is "allow writing to offsite temp file and to temp db files.")
            /// </summary>
            [DataMember]
            public OffsiteFiles Offsite = new OffsiteFiles();

            /// <summary>
            /// Source-side paths, grouped by whether they are main, temp or restore-location files.
            /// </summary>
            [DataContract]
            public class SourceFiles
            {
                /// <summary>
                /// These files are dynamically updated as merges & other transfer operations take place, in some cases during the operation - at the end they should have the flene of the latest version/root that was transferred.  During operations they will be (in a given direction, like during data transfer from client to server) temp files on source that will be deleted at the end of the operation but allow certain operty of a single operation under a single context to happen.  So if a backup is to be taken, this will hold the temp paths for a dump file or seed and other needed files such that transfer iterations will only write to a temp file on this end & commit the data to the server once in a synchronized call where detection of concurrent operations can be made easier.
                /// </summary>
                [DataContract]
                public class MainFiles
                {
                    /// <summary>
                    /// In some cases, during local (non-remote) backup you may back up with reverse delta - in that case the main source file is actually a temp file (that is treated exactly like the server dump file is) and this file is the original source file.  These extra references are required in this case for in-depth operation stats and VMOC output.
                    /// </summary>
                    [DataMember]
                    public string OriginalVmFilePath { get; set; }

                    /// <summary>
                    /// Only valid on the client side, this is the path to whatever the VMOC VSS or VM interface provides as the source file to be used.  Because of how VSS AND LAN transfers work, it is simpler means that we allways operate on a temporary file instead of (at least by default) opening a stream to the VMOC interface and operating on that.
                    /// </summary>
                    [DataMember]
                    public string VssFilePath { get; set; }
                }
                /// <summary>
                /// These are helper files that are guaranteed to be removed at the end of a remote operation, which all coordinate like (the names of the remote file being the same) to files on the remote end so they can be passed around properly for in memory stores that need a file on disk to function.  This helps avoid excess memory usage as we can absolutely guarantee a correct size for the full file we send without seeking (stream is seekable correctly).
                /// </summary>
                [DataContract]
                public class TempFolderFiles
                {
                    /// <summary>
                    /// This is a temp file on the primary client that could be used to generate a dump or to generate a reverse delta to an older autho
                    /// </summary>
                    [DataMember]
                    public string SignatureDbNew { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the signature db that is to be transferred for primary or offsite backup
                    /// </summary>
                    [DataMember]
                    public string SignatureDbSeed { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the signature db that is to be transferred for primary or offsite backup
                    /// </summary>
                    [DataMember]
                    public string SignatureDbVerification { get; set; }

                    /// <summary>
                    /// Seed copy kept separately for the offsite pass.
                    /// </summary>
                    [DataMember]
                    public string SignatureDbSeedOffsiteCopy { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the paging db that is to be transferred for primary or offsite backup or divergence updates or offsite verification
                    /// </summary>
                    [DataMember]
                    public string PagingDb { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string RestoreDb { get; set; }

                    /// <summary>
                    /// These are temp files that have the same reference to the master files in principle 
                    /// </summary>
                    [DataMember]
                    public string DeltaDbPlain { get; set; }
                    /// <summary>
                    /// Treated counterpart of DeltaDbPlain.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbTreated { get; set; }
                    /// <summary>
                    /// Combined delta, built from the plain and treated forms.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbCombined { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the extents db that is to be transferred for primary or offsite backup or divergence updates or offsite verification
                    /// </summary>
                    [DataMember]
                    public string ExtentsDb { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a previous (for sparse file fetching) version of extents db and is queried in order to gather CBT information
                    /// </summary>
                    [DataMember]
                    public string ExtentsDbPrevious { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string DtRestoreExpress { get; set; }
                }
                /// <summary>
                /// Restore target folder on the source side.
                /// </summary>
                [DataContract]
                public class RestoreLocationFiles
                {
                    /// <summary>
                    /// Tempory folder for files that is guaranteed to be removed at the end of a remote primary or offsite operation.
                    /// </summary>
                    [DataMember]
                    public string RestorePath { get; set; }
                }

                /// <summary>
                /// Eagerly created so that nested paths can be assigned directly.
                /// </summary>
                [DataMember]
                public MainFiles Main = new MainFiles();

                /// <summary>
                /// Eagerly created, like Main.
                /// </summary>
                [DataMember]
                public TempFolderFiles TempFolder = new TempFolderFiles();

                /// <summary>
                /// Eagerly created, like Main.
                /// </summary>
                [DataMember]
                public RestoreLocationFiles RestoreLocation = new RestoreLocationFiles();
            }


            /// <summary>
            /// Paths in the local primary backup location.
            /// </summary>
            [DataContract]
            public class PrimaryFiles
            {
                /// <summary>
                /// NoTs and Ts hold the path without a timestamp and with one. Which one applies
                /// depends on Timestamps.UseTimestamps.
                /// </summary>
                [DataContract]
                public class MainFiles
                {
                    /// <summary>
                    /// This is path to the backup on the local primary folder
                    /// </summary>
                    [DataMember]
                    public string PrimaryNew { get; set; }
                    /// <summary>
                    /// Untimestamped name of the primary backup.
                    /// </summary>
                    [DataMember]
                    public string PrimaryNoTs { get; set; }
                    /// <summary>
                    /// Timestamped name of the primary backup.
                    /// </summary>
                    [DataMember]
                    public string PrimaryTs { get; set; }

                    /// <summary>
                    /// For intermeidate nixtings like delta merges this keeps track of the folder where they exist
                    /// </summary>
                    [DataMember]
                    public string PrimaryInter { get; set; }

                    /// <summary>
                    /// For removal tasks, this is a path that needs to be the main folder replacement tmp path
                    /// </summary>
                    [DataMember]
                    public string PrimaryUpdating { get; set; }

                    /// <summary>
                    /// For removal tasks, this records the folder the main backup path came from
                    /// </summary>
                    [DataMember]
                    public string PrimaryRolledBack { get; set; }

                    /// <summary>
                    /// This is path to an existing delta that might bve tthere for this backup (new/ulchange scenarios)
                    /// </summary>
                    [DataMember]
                    public string DeltaFile { get; set; }
                }
                /// <summary>
                /// These are helper files that are guaranteed to be removed at the end of a primary backup operation.
                /// </summary>
                [DataContract]
                public class HelperFiles
                {
                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the signature db that is to be transferred for primary or offsite backup
                    /// </summary>
                    [DataMember]
                    public string SignatureDb { get; set; }

                    /// <summary>
                    /// Primary helper copy of the paging db.
                    /// </summary>
                    [DataMember]
                    public string PagingDb { get; set; }

                    /// <summary>
                    /// These are temp files that have the same reference to the master files in principle 
                    /// </summary>
                    [DataMember]
                    public string PagingDbPrevious { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string RestoreDb { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the extents db that is to be transferred for primary or offsite backup or divergence updates or offsite verification
                    /// </summary>
                    [DataMember]
                    public string ExtentsDb { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the extents db THAT WAS USED TO CREATE THE LAST BACKUP and is for query only and helps for in-memory CBT variants
                    /// </summary>
                    [DataMember]
                    public string ExtentsDbPrevious { get; set; }

                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string DtRestoreExpress { get; set; }
                }
                /// <summary>
                /// Files kept beside the main backup for rollback and removal.
                /// </summary>
                [DataContract]
                public class RollbackFolderFiles
                {
                    /// <summary>
                    /// This is the primary temp file on the source client that contains a temp copy of the delta db that is to be transferred for primary or offsite backup or divergence updates or offsite verifications
                    /// </summary>
                    [DataMember]
                    public string DeltaDbCombined { get; set; }

                    /// <summary>
                    /// Signature db that goes with the rollback delta.
                    /// </summary>
                    [DataMember]
                    public string SignatureDb { get; set; }
                }
                /// <summary>
                /// The wrapped version of the stream containing all the mail files.
                /// </summary>
                [DataMember]
                public MainFiles Main = new MainFiles();

                /// <summary>
                /// Eagerly created, like Main.
                /// </summary>
                [DataMember]
                public HelperFiles Helper = new HelperFiles();

                /// <summary>
                /// Supplementary files for removal that are stored in the same place as the main backup when a backup job is intended to be removed, 
                /// but potentially in different folders during the operation (helper files), which means they have to be transferred during a remote operation 
                /// as the primary folder may not exist on the server remote end on the machine manager.
                /// </summary>
                [DataMember]
                public RollbackFolderFiles RollbackFolder = new RollbackFolderFiles();
            }

            /// <summary>
            /// For stream based operations, this is always going to be server side.  For non-stream, this is the way that is used to operate at an offsite level (for ALL transfer iterations of offsite level actions).
            /// </summary>
            [DataContract]
            public class OffsiteFiles
            {
                /// <summary>
                /// Offsite main paths. They mirror PrimaryFiles.MainFiles, with the dump file and
                /// the previous delta added.
                /// </summary>
                [DataContract]
                public class MainFiles
                {
                    /// <summary>
                    /// Represents the data transferred in "chunks" of a dump file that is used for this operation - if not used no data is transferred (for primary backup scenarios when not doing offsite, for delta updates or an offsite backup).
                    /// </summary>
                    [DataMember]
                    public string DumpFile { get; set; }

                    /// <summary>
                    /// This is the path to the offsite copy on the offsite level!
                    /// </summary>
                    [DataMember]
                    public string OffsiteNoTs { get; set; }
                    /// <summary>
                    /// Timestamped name of the offsite backup.
                    /// </summary>
                    [DataMember]
                    public string OffsiteTs { get; set; }

                    /// <summary>
                    /// For intermeidate nixtings like delta merges this keeps track of the folder where they exist
                    /// </summary>
                    [DataMember]
                    public string OffsiteInter { get; set; }

                    /// <summary>
                    /// For removal tasks, this is a path that needs to be the main folder replacement tmp path
                    /// </summary>
                    [DataMember]
                    public string OffsiteUpdating { get; set; }

                    /// <summary>
                    /// For removal tasks, this records the folder the main backup path came from
                    /// </summary>
                    [DataMember]
                    public string OffsiteRolledBack { get; set; }

                    /// <summary>
                    /// This is path to an existing delta that might bve tthere for this backup (new/ulchange scenarios)
                    /// </summary>
                    [DataMember]
                    public string DeltaFile { get; set; }

                    /// <summary>
                    /// This is path to an existing delta that might bve tthere for this backup (new/ulchange scenarios) WHICH GOT REPLACED IN PROGRESS BY A SEED
                    /// </summary>
                    [DataMember]
                    public string DeltaPrevFile { get; set; }
                }

                /// <summary>
                /// Offsite helper db paths.
                /// </summary>
                [DataContract]
                public class HelperFiles
                {
                    /// <summary>
                    /// This is the offsite temp file on the source/offsite client that contains a temp copy of the signature db that is to be transferred or modified in-place for primary or offsite backup (blocks transfer)
                    /// </summary>
                    [DataMember]
                    public string SignatureDb { get; set; }

                    /// <summary>
                    /// Offsite helper copy of the paging db.
                    /// </summary>
                    [DataMember]
                    public string PagingDb { get; set; }

                    /// <summary>
                    /// These are temp files that have the same reference to the master files in principle 
                    /// </summary>
                    [DataMember]
                    public string PagingDbPrevious { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string RestoreDb { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the extents db that is to be transferred for primary or offsite backup or divergence updates or offsite verification
                    /// </summary>
                    [DataMember]
                    public string ExtentsDb { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string DtRestoreExpress { get; set; }
                }

                /// <summary>
                /// Offsite temp paths. The S8 variants sit alongside the ordinary delta files and
                /// do not replace them.
                /// </summary>
                [DataContract]
                public class TempFolderFiles
                {
                    /// <summary>
                    /// This is the offsite temp file on the remote client side that contains a temp copy of the signature db that is to be transferred or modified in-place for primary or offsite backup (blocks transfer) that is used when building the initial restore db for the signatures
                    /// </summary>
                    [DataMember]
                    public string SignatureDbSeedForRestoreDb { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the remote client side that contains a temp copy of the signature db that is to be transferred or modified in-place for primary or offsite backup (blocks transfer) that is used when building the seed for sparse files reading the full vm image during offsite  verification runs
                    /// </summary>
                    [DataMember]
                    public string SignatureDbSeedForDumpVerification { get; set; }

                    /// <summary>
                    /// Offsite temp paging db.
                    /// </summary>
                    [DataMember]
                    public string PagingDb { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string RestoreDb { get; set; }

                    /// <summary>
                    /// These are temp files that have the same reference to the master files in principle 
                    /// </summary>
                    [DataMember]
                    public string DeltaDbPlain { get; set; }
                    /// <summary>
                    /// Treated counterpart of DeltaDbPlain.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbTreated { get; set; }
                    /// <summary>
                    /// Combined form of the plain and treated deltas.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbCombined { get; set; }

                    /// <summary>
                    /// The default treatment transfers the deltas in their
                    /// raw form along with additional SHA512 data in
                    /// order to preserve disk space. This means though
                    /// that each transferred delta would be higher in size
                    /// compared to a new chunk. Therefore, deltas are 
                    /// combined to create this version granting potential bandwidth savings.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbPlainS8 { get; set; }
                    /// <summary>
                    /// Treated counterpart of DeltaDbPlainS8.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbTreatedS8 { get; set; }
                    /// <summary>
                    /// Combined form of the S8 deltas.
                    /// </summary>
                    [DataMember]
                    public string DeltaDbCombinedS8 { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the extents db that is to be transferred for primary or offsite backup or divergence updates or offsite verification
                    /// </summary>
                    [DataMember]
                    public string ExtentsDb { get; set; }

                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the restore db that is to be transferred to the destination for primary or offsite restores (on the destination it will typically replace & take the setting of source dtrestore) or offsite verification - the same is normally true of Sandboxed verification too but there are additional constraints there.
                    /// </summary>
                    [DataMember]
                    public string DtRestoreExpress { get; set; }
                }
                /// <summary>
                /// Offsite rollback files, matching the primary ones.
                /// </summary>
                [DataContract]
                public class RollbackFolderFiles
                {
                    /// <summary>
                    /// This is the offsite temp file on the source client that contains a temp copy of the delta db that is to be transferred for primary or offsite backup or divergence updates or offsite verifications
                    /// </summary>
                    [DataMember]
                    public string DeltaDbCombined { get; set; }

                    /// <summary>
                    /// Signature db that goes with the offsite rollback delta.
                    /// </summary>
                    [DataMember]
                    public string SignatureDb { get; set; }
                }
                /// <summary>
                /// The wrapped version of the stream containing all the Offsite files.
                /// </summary>
                [DataMember]
                public MainFiles Main = new MainFiles();

                /// <summary>
                /// Eagerly created, like Main.
                /// </summary>
                [DataMember]
                public HelperFiles Helper = new HelperFiles();

                /// <summary>
                /// These are helper files that are guaranteed to be removed at the end of an offsite operation.
                /// </summary>
                [DataMember]
                public TempFolderFiles TempFolder = new TempFolderFiles();

                /// <summary>
                /// Supplementary files for removal that are stored in the same place as the main backup when a backup job is intended to be removed, 
                /// but potentially in different folders during the operation (helper files), which means they have to be transferred during a remote operation 
                /// as the primary folder may not exist on the server remote end on the machine manager.
                /// </summary>
                [DataMember]
                public RollbackFolderFiles RollbackFolder = new RollbackFolderFiles();
            }
        }

        /// <summary>
        /// Byte counts that mirror the FileNames grouping. Zero is indistinguishable from not
        /// measured.
        /// </summary>
        [DataContract]
        public class FileSizes
        {
            /// <summary>
            /// This is the source input size of the given columns accurately representing the size of each column.
            /// </summary>
            [DataMember]
            public SourceFiles Source = new SourceFiles();

            /// <summary>
            /// Information about file sizes on the local primary backup column.
            /// </summary>
            [DataMember]
            public PrimaryFiles Primary = new PrimaryFiles();

            /// <summary>
            /// This includes the per file sizes on the offsite end, which maintains a backup of each file.
            /// </summary>
            [DataMember]
            public OffsiteFiles Offsite = new OffsiteFiles();

            /// <summary>
            /// Sizes on the source side. Several measures are kept because different sources report
            /// different sizes.
            /// </summary>
            [DataContract]
            public class SourceFiles
            {
                /// <summary>
                /// This is the original size of the vm file as gotten from disk with the filesize method.
                /// </summary>

                [DataMember]
                public long OriginalVmFileSize { get; set; }

                /// <summary>
                /// This is the accurately gotten vss files size, the only way to gather such information without copying files.  Guaranteed to accurately represent the amount the disk grows when the stream is opened and being read (this both triggers sparse cow growth and also represents the amount the datatransferclient to archive the client-side backup if reverse delta).  Or at least should be :)
                /// </summary>
                [DataMember]
                public long VssFileSize { get; set; }

                /// <summary>
                /// This is the stream reported size from the given stream accessor.
                /// </summary>
                [DataMember]
                public long StreamFileSize { get; set; }

                /// <summary>
                /// This is the size of CBT changes SENT (treated is the same as plaintext in size).  That is, the stream size of OpenAccumulatedChanges (not the OriginalFilePath).
                /// </summary>
                [DataMember]
                public long ScanCbtChangesPlaintext { get; set; }

                /// <summary>
                /// This is the appropriately (both newly generated and existing cached) treated equivalent to ScanCbtChangesTreated.
                /// </summary>
                [DataMember]
                public long ScanCbtChangesTreated { get; set; }

                /// <summary>
                /// This represents the size of the restore version that most closely connects to the VmFilePath.
                /// </summary>
                [DataMember]
                public long RestoreVersionSizeActive { get; set; }

                /// <summary>
                /// Simple helper to read the size of the VmOC IO path source file size whatever it may have been on this operation - the VVS output size, streamed backup size, or in case of reverse delta, where the files differ, the original vm file size.
                /// </summary>
                [IgnoreDataMember]
                public long CommonSourceFileSize
                {
                    // Takes the larger of the two, so whichever one was measured wins when the
                    // other is still zero. For example, VssFileSize 0 and StreamFileSize 4096
                    // gives 4096. OriginalVmFileSize is not considered here. The property is not
                    // serialized, so it is recomputed on each side.
                    get { return Math.Max(VssFileSize, StreamFileSize); }
                }
            }
            /// <summary>
            /// Sizes at the primary location, each in a plaintext and a treated form.
            /// </summary>
            [DataContract]
            public class PrimaryFiles
            {
                /// <summary>
                /// This represents the size of the existing backup (if new/UL).
                /// </summary>
                [DataMember]
                public long LatestSizeExistingPlaintext { get; set; }

                /// <summary>
                /// This represents the size of the existing backup (if new/UL) but adjusted with additional SHA512 data which is unencrypted for backwards compatibility with existing v7.
                /// </summary>
                [DataMember]
                public long LatestSizeExistingTreated { get; set; }

                /// <summary>
                /// This represents the size of the delta file on the local, which is tied into the "latest" backup.
                /// </summary>
                [DataMember]
                public long DeltaFileSizePlaintext { get; set; }

                /// <summary>
                /// This represents the size of the delta file on the local, which is tied into the "latest" backup.
                /// </summary>
                [DataMember]
                public long DeltaFileSizeTreated { get; set; }

                /// <summary>
                /// This represents the size of the backup folder once the delta merge happens.
                /// </summary>
                [DataMember]
                public long LatestSizeUpdatedPlaintext { get; set; }

                /// <summary>
                /// This represents the size of the backup folder once the delta merge happens.
                /// </summary>
                [DataMember]
                public long LatestSizeUpdatedTreated { get; set; }

                /// <summary>
                /// This represents the size of the last restore version encountered on this client
                /// </summary>
                [DataMember]
                public long RestoreVersionSizePlainText { get; set; }
            }

            /// <summary>
            /// Contains all information on the sizes of files that make up the offsite operation, using treatment to determine if this is size on disk or size of the plaintext clone saved by the application.
            /// </summary>
            [DataContract]
            public class OffsiteFiles
            {
                /// <summary>
                /// This is the size of the dump file chunks sent plaintext
                /// </summary>
                [DataMember]
                public long DumpChangesPlaintext { get; set; }


                /// <summary>
                /// This is the size of the dump file chunks sent treated
                /// </summary>
                [DataMember]
                public long DumpChangesTreated { get; set; }


                /// <summary>
                /// This represents the size of the existing offsite backup (if new/UL).
                /// </summary>
                [DataMember]
                public long LatestSizeExistingPlaintext { get; set; }

                /// <summary>
                /// This represents the size of the existing offsite backup (if new/UL), treated version.
                /// </summary>
                [DataMember]
                public long LatestSizeExistingTreated { get; set; }

                /// <summary>
                /// This represents the size of the delta file on the Offsite, which is tied into the "latest" offsite backup.
                /// </summary>
                [DataMember]
                public long DeltaFileSizePlaintext { get; set; }

                /// <summary>
                /// This represents the size of the delta file on the Offsite, which is tied into the "latest" offsite backup, treated version.
                /// </summary>
                [DataMember]
                public long DeltaFileSizeTreated { get; set; }

                /// <summary>
                /// This represents the size of the backup folder once the merge happens.
                /// </summary>
                [DataMember]
                public long LatestSizeUpdatedPlaintext { get; set; }

                /// <summary>
                /// This represents the size of the backup folder once the merge happens.
                /// </summary>
                [DataMember]
                public long LatestSizeUpdatedTreated { get; set; }

                /// <summary>
                /// This represents the size of the last restore version encountered at this datatransfer side
                /// </summary>
                [DataMember]
                public long RestoreVersionSizePlainText { get; set; }
            }
        }
    }
}
