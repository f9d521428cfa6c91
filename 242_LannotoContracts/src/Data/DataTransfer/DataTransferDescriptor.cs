/*
 * Builds and describes the settings bundle for one data transfer: a backup from a file or a
 * stream, a verification, a restore to a path or a stream, or a single-file (Flr) restore. Callers
 * pick one of the static builder overloads. Each overload fills the nested Files, Options,
 * Timestamps, Treatments, WcfOptions and Details groups and the provider references in one object
 * initializer, then returns the new instance; nothing else is computed when it is built. Passing a
 * non-null WCF options object moves a backup or restore onto the offsite path, which changes where
 * the single path argument and the treatments go. ToString writes every field as CRLF-separated
 * name = value text, showing only the presence of the password and the streams.
 */
using System;
using System.IO;
using System.Text;

using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;

namespace Lannoto.Contracts.Data.DataTransfer
{
   /// <summary>
   /// Holds plain public state with no validation, so any field can be reassigned after a builder
   /// returns. A descriptor made with new directly starts with fresh Files, Options, Timestamps,
   /// Treatments, WcfOptions and Details instances. FileNames, FileSizes, the string fields and the
   /// provider references start null. No builder sets FileNames or FileSizes, so they are filled
   /// only if other code assigns them, and ToString skips them while they are null.
   /// </summary>
   public class DataTransferDescriptor
   {
      #region "public fields"

      /// <summary>
      /// Each builder replaces this with its own instance, so the initializer matters only for
      /// descriptors created with new directly. It holds the source, backup and restore paths and
      /// streams.
      /// </summary>
      public DataTransferProperties.Files Files = new DataTransferProperties.Files();

      /// <summary>
      /// Flags that choose the kind of transfer. Restore, Verification and Flr are each set true
      /// only by the restore, verification and Flr builders respectively, and all three are false
      /// in both backup builders.
      /// </summary>
      public DataTransferProperties.Options Options = new DataTransferProperties.Options();

      /// <summary>
      /// Null until something outside the builders assigns it. ToString prints the nested paths
      /// only when this is non-null, and it dereferences every nested group without guards.
      /// </summary>
      public DataTransferProperties.FileNames FileNames
      {
         get;
         set;
      }

      /// <summary>
      /// Null until something outside the builders assigns it. ToString prints the source, primary
      /// and offsite sizes only when this is non-null.
      /// </summary>
      public DataTransferProperties.FileSizes FileSizes
      {
         get;
         set;
      }

      /// <summary>
      /// The builders store a DateTime.MinValue argument as null in the nullable previous and
      /// retention timestamps, so null here means no such timestamp was given.
      /// </summary>
      public DataTransferProperties.Timestamps Timestamps = new DataTransferProperties.Timestamps();

      /// <summary>
      /// Holds the primary, offsite and restore treatment types and the password. Which slot
      /// receives the caller's treatment depends on the builder and on whether WCF options were
      /// passed.
      /// </summary>
      public DataTransferProperties.Treatments Treatments = new DataTransferProperties.Treatments();

      /// <summary>
      /// The builders never leave this null, because a missing WCF options argument is replaced by
      /// a fresh default instance. A null check on this field therefore cannot detect an offsite
      /// transfer; Options.Offsite records whether the caller passed options.
      /// </summary>
      public DataTransferProperties.WcfOptions WcfOptions = new DataTransferProperties.WcfOptions();

      /// <summary>
      /// Tuning values: throttle (always 0 from the builders), split count, free-space override,
      /// CSV source flag, deep verification and datastore free space.
      /// </summary>
      public DataTransferProperties.Details Details = new DataTransferProperties.Details();

      /// <summary>
      /// Every builder passes the temporary folder path through unchanged.
      /// </summary>
      public string TemporaryFolder;

      /// <summary>
      /// Every builder defaults its verificationDatabase parameter to an empty string, so this is
      /// empty unless the caller passes a path.
      /// </summary>
      public string VerificationDatabase;

      /// <summary>
      /// Set only by the two backup builders; the other builders leave it null.
      /// </summary>
      public string CbtDatabase;

      /// <summary>
      /// Set only by the stream backup builder and null after every other builder.
      /// </summary>
      public string CbtDatabaseAllActive;

      /// <summary>
      /// Never null after a builder returns, because a missing logger is replaced with a
      /// BlankLogProvider.
      /// </summary>
      public ILogProvider LogProvider;

      /// <summary>
      /// Every builder passes this through as given, and it may be null.
      /// </summary>
      public IPathTimestampProvider TimestampProvider;

      /// <summary>
      /// Set only by the two backup builders and null after the restore, verification and Flr
      /// builders.
      /// </summary>
      public IBackupProvider BackupProvider;

      /// <summary>
      /// Like BackupProvider, set only by the two backup builders and null after the others.
      /// </summary>
      public IProfileFolderProvider ProfileFolderProvider;

      #endregion

      #region "static methods"

      /// <summary>
      /// As e.g. encrypting your offsite vault does imply the prior encryption/compression of the primary one, encryption 
      /// of the offsite copy does not make much sense without encryption of the primary vault...
      /// </summary>
      /// <param name="offsiteTreatment"></param>
      /// <returns></returns>
      private static Treatment.TreatmentType GetCorrespondingPrimaryTreatment(Treatment.TreatmentType offsiteTreatment)
      {
         // Maps the treatment requested for the offsite copy to the treatment used for the primary
         // vault through a fixed three-case table. Only the file-based backup builder calls it,
         // and only when WCF options are given. Any enum value other than the three listed throws
         // ArgumentOutOfRangeException, so that builder throws for such a treatment whenever WCF
         // options are passed.
         switch (offsiteTreatment)
         {
            case Treatment.TreatmentType.None:
               // An untreated offsite copy pairs with a compressed and encrypted primary.
               return Treatment.TreatmentType.CompFullEncrypt;

            case Treatment.TreatmentType.Encrypt:
               // An encrypt-only offsite copy pairs with the CompFull primary treatment, which is
               // compressed but not encrypted.
               return Treatment.TreatmentType.CompFull;

            case Treatment.TreatmentType.CompFullEncrypt:
               // A compressed and encrypted offsite copy pairs with an untreated primary.
               return Treatment.TreatmentType.None;

            default:
               // Reached for every other treatment type; the exception carries the parameter name.
               throw new ArgumentOutOfRangeException("offsiteTreatment");
         }
      }

      #region "Data Transfer Descriptor Builders"

      /// <summary>
      /// 
      /// For local backups, where only one of primaryOrOffsiteBackupFileWithNoTs is not empty.
      /// 
      /// Full backup: performDelta == true, incrementalCbt == tue only if using CBT and only if previousTimestampBackup is defined and
      ///              there has been at least one local backup in the past
      /// Incremental backup: performDelta == false, incrementalCbt == true only if using CBT
      /// 
      /// </summary>
      /// <param name="originalSourceFile"></param>
      /// <param name="sourceFile"></param>
      /// <param name="primaryOrOffsiteBackupFileWithNoTimestamp"></param>
      /// <param name="fullBackup"></param>
      /// <param name="firstBackup"></param>
      /// <param name="performDelta"></param>
      /// <param name="incrementalCbt"></param>
      /// <param name="operationTimestamp"></param>
      /// <param name="versionTimestamp"></param>
      /// <param name="previousTimestampBackup"></param>
      /// <param name="previousTimestampFile"></param>
      /// <param name="retentionTimestamp"></param>
      /// <param name="treatment"></param>
      /// <param name="temporaryFolder"></param>
      /// <param name="password"></param>
      /// <param name="verificationDatabase"></param>
      /// <param name="overrideFreeSpace"></param>
      /// <param name="cbtDatabase"></param>
      /// <param name="sourceIsCsv"></param>
      /// <param name="wcfOptions"></param>
      /// <param name="timestampProvider"></param>
      /// <returns></returns>
      public static DataTransferDescriptor GetBackupDescriptor(string originalSourceFile, string sourceFile,
                                                               string primaryOrOffsiteBackupFileWithNoTimestamp, bool fullBackup, bool firstBackup, 
                                                               bool performDelta, bool incrementalCbt,
                                                               DateTime operationTimestamp, DateTime versionTimestamp, 
                                                               DateTime previousTimestampBackup, DateTime previousTimestampFile, DateTime retentionTimestamp, 
                                                               Treatment.TreatmentType treatment, string temporaryFolder, string password = "",
                                                               string verificationDatabase = "", bool overrideFreeSpace = false,
                                                               string cbtDatabase = "",
                                                               bool sourceIsCsv = false,
                                                               DataTransferProperties.WcfOptions wcfOptions = null, IPathTimestampProvider timestampProvider = null,
                                                               IBackupProvider backupProvider = null, IProfileFolderProvider profileFolderProvider = null,
                                                               ILogProvider logger = null)
      {
         // The single path argument goes into exactly one slot. With no WCF options, or with
         // options whose ServerSide is false, it becomes PrimaryBackupFile and OffsiteBackupFile
         // is empty. With ServerSide true it becomes OffsiteBackupFile and PrimaryBackupFile is
         // empty. Options.Offsite is true for any non-null WCF options, so a client-side offsite
         // backup keeps the primary path while flagged offsite. FirstBackup is fullBackup AND
         // firstBackup, so firstBackup=true with fullBackup=false gives false.
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = originalSourceFile,
               SourceFile = sourceFile,
               PrimaryBackupFile = (wcfOptions == null || !wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               OffsiteBackupFile = (wcfOptions != null && wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               SourceStream = null,
               RestoreStream = null
            },

            Options = new DataTransferProperties.Options
            {
               Restore = false,
               Verification = false,
               FullBackup = fullBackup,
               FirstBackup = (fullBackup && firstBackup),
               Offsite = (wcfOptions != null),
               ReverseDelta = performDelta,
               Flr = false,
               SandboxVerification = false,
               Express = false,
               IncrementalCbt = incrementalCbt,
               QcdaSupported = false
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = operationTimestamp,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = previousTimestampBackup != DateTime.MinValue ? previousTimestampBackup : default(DateTime?),
               PreviousTimestampFilePrimary = previousTimestampFile != DateTime.MinValue ? previousTimestampFile : default(DateTime?),
               PreviousTimestampBackupOffsite = (wcfOptions != null && wcfOptions.ServerSide && previousTimestampBackup != DateTime.MinValue) ? previousTimestampBackup : default(DateTime?),
               PreviousTimestampFileOffsite = (wcfOptions != null && wcfOptions.ServerSide && previousTimestampFile != DateTime.MinValue) ? previousTimestampFile : default(DateTime?),
               RetentionTimestampDtRestore = retentionTimestamp != DateTime.MinValue ? retentionTimestamp : default(DateTime?),
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = (wcfOptions == null) ? treatment : GetCorrespondingPrimaryTreatment(treatment),
               OffsiteTreatment = (wcfOptions == null) ? Treatment.TreatmentType.None : treatment,
               RestoreTreatment = Treatment.TreatmentType.None,
               Password = password
            },

            WcfOptions = wcfOptions ?? new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            CbtDatabase = cbtDatabase,
            LogProvider = logger ?? new BlankLogProvider(),
            
            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount,
               OverrideFreeSpace = overrideFreeSpace,
               SourceIsCsv = sourceIsCsv
            },

            TimestampProvider = timestampProvider,
            BackupProvider = backupProvider,
            ProfileFolderProvider = profileFolderProvider
         };

         // Previous backup and file timestamps are copied to the primary slots whenever they are
         // not DateTime.MinValue. They are also copied to the offsite slots, but only when
         // ServerSide is true. Without WCF options the caller's treatment is the primary one and
         // offsite is None. With WCF options it becomes the offsite one, and the primary comes
         // from GetCorrespondingPrimaryTreatment; for example, Encrypt gives primary CompFull.
         // Splitcount is min(ProcessorCount, 4): 2 on a 2-core machine and 4 on an 8-core machine.
         return dataTransferDescriptor;
      }

      /// <summary>
      /// 
      /// For local backups read from a source stream into the primary vault.
      /// 
      /// Full backup: performDelta == true, incrementalCbt == tue only if using CBT and only if previousTimestampBackup is defined and
      ///              there has been at least one local backup in the past
      /// Incremental backup: performDelta == false, incrementalCbt == true only if using CBT
      /// 
      /// </summary>
      /// <param name="originalSourceFile"></param>
      /// <param name="sourceStream"></param>
      /// <param name="primaryBackupPathWithNoTimestamp"></param>
      /// <param name="fullBackup"></param>
      /// <param name="firstBackup"></param>
      /// <param name="performDelta"></param>
      /// <param name="incrementalCbt"></param>
      /// <param name="qcdaSupported"></param>
      /// <param name="operationTimestamp"></param>
      /// <param name="versionTimestamp"></param>
      /// <param name="previousTimestampBackup"></param>
      /// <param name="previousTimestampFile"></param>
      /// <param name="retentionTimestamp"></param>
      /// <param name="treatment"></param>
      /// <param name="temporaryFolder"></param>
      /// <param name="password"></param>
      /// <param name="verificationDatabase"></param>
      /// <param name="overrideFreeSpace"></param>
      /// <param name="cbtDatabase"></param>
      /// <param name="cbtAllActiveAreas"></param>
      /// <param name="timestampProvider"></param>
      /// <returns></returns>
      public static DataTransferDescriptor GetBackupDescriptor(string originalSourceFile, Stream sourceStream,
                                                               string primaryBackupPathWithNoTimestamp, bool fullBackup, bool firstBackup,
                                                               bool performDelta, bool incrementalCbt, bool qcdaSupported,
                                                               DateTime operationTimestamp, DateTime versionTimestamp,
                                                               DateTime previousTimestampBackup, DateTime previousTimestampFile, DateTime retentionTimestamp,
                                                               Treatment.TreatmentType treatment, string temporaryFolder, string password = "",
                                                               string verificationDatabase = "", bool overrideFreeSpace = false,
                                                               string cbtDatabase = "", string cbtAllActiveAreas = "",
                                                               IPathTimestampProvider timestampProvider = null,
                                                               IBackupProvider backupProvider = null, IProfileFolderProvider profileFolderProvider = null,
                                                               ILogProvider logger = null)
      {
         // This stream-based variant writes to the primary vault only. The source stream is
         // stored, SourceFile repeats the original source path, the offsite path is empty, Offsite
         // is false, and both offsite timestamps are null. Unlike the file overload, it accepts
         // qcdaSupported and the all-active-areas CBT database. It always stores the caller's
         // treatment as the primary one with offsite None, and SourceIsCsv is fixed false.
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = originalSourceFile,
               SourceFile = originalSourceFile,
               PrimaryBackupFile = primaryBackupPathWithNoTimestamp,
               OffsiteBackupFile = "",
               SourceStream = sourceStream, 
               RestoreStream = null
            },

            Options = new DataTransferProperties.Options
            {
               Restore = false,
               Verification = false,
               FullBackup = fullBackup,
               FirstBackup = (fullBackup && firstBackup),
               Offsite = false,
               ReverseDelta = performDelta,
               Flr = false,
               SandboxVerification = false,
               Express = false,
               IncrementalCbt = incrementalCbt,
               QcdaSupported = qcdaSupported
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = operationTimestamp,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = previousTimestampBackup != DateTime.MinValue ? previousTimestampBackup : default(DateTime?),
               PreviousTimestampFilePrimary = previousTimestampFile != DateTime.MinValue ? previousTimestampFile : default(DateTime?),
               PreviousTimestampBackupOffsite = null,
               PreviousTimestampFileOffsite = null,
               RetentionTimestampDtRestore = retentionTimestamp != DateTime.MinValue ? retentionTimestamp : default(DateTime?),
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = treatment,
               OffsiteTreatment = Treatment.TreatmentType.None,
               RestoreTreatment = Treatment.TreatmentType.None,
               Password = password
            },

            WcfOptions = new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            CbtDatabase = cbtDatabase,
            CbtDatabaseAllActive = cbtAllActiveAreas,
            LogProvider = logger ?? new BlankLogProvider(),

            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount,
               OverrideFreeSpace = overrideFreeSpace,
               SourceIsCsv = false
            },

            TimestampProvider = timestampProvider,
            BackupProvider = backupProvider,
            ProfileFolderProvider = profileFolderProvider
         };

         // Returned without any path or stream checks, so a null stream or an empty path is stored
         // as given. Previous and retention timestamps equal to DateTime.MinValue are already null
         // here.
         return dataTransferDescriptor;
      }

      /// <summary>
      /// Builds a descriptor that checks a stored version of the primary backup. Verification is
      /// true, ReverseDelta is always true, and the caller's treatment is stored only as
      /// RestoreTreatment, with primary and offsite treatments None. deep becomes
      /// Details.DebugVerification and sandbox becomes Options.SandboxVerification.
      /// </summary>
      public static DataTransferDescriptor GetVerificationDescriptor(string backupFileWithNoTimestamp, DateTime versionTimestamp,
                                                                     Treatment.TreatmentType treatment, string temporaryFolder, string password = "",
                                                                     string verificationDatabase = "", bool deep = false, bool sandbox = false,
                                                                     IPathTimestampProvider timestampProvider = null, ILogProvider logger = null)
      {
         // The source paths are empty and only the primary backup path is set. OperationTimestamp
         // and the previous primary timestamps are null. The offsite and retention timestamps are
         // not assigned, so they keep the Timestamps type's defaults. CbtDatabase,
         // CbtDatabaseAllActive, BackupProvider and ProfileFolderProvider stay null.
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = "", // not needed for actual verification (VSS step)
               SourceFile = "", // not needed for actual verification (VSS step)
               PrimaryBackupFile = backupFileWithNoTimestamp,
               OffsiteBackupFile = "",
               SourceStream = null,
               RestoreStream = null
            },

            Options = new DataTransferProperties.Options
            {
               Restore = false,
               Verification = true,
               FullBackup = false,
               FirstBackup = false,
               Offsite = false,
               ReverseDelta = true,
               Flr = false,
               SandboxVerification = sandbox,
               Express = false,
               IncrementalCbt = false,
               QcdaSupported = false
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = null,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = null,
               PreviousTimestampFilePrimary = null,
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = Treatment.TreatmentType.None,
               OffsiteTreatment = Treatment.TreatmentType.None,
               RestoreTreatment = treatment,
               Password = password
            },

            WcfOptions = new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            LogProvider = logger ?? new BlankLogProvider(),
            
            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount,
               OverrideFreeSpace = false,
               SourceIsCsv = false,
               DebugVerification = deep
            },

            TimestampProvider = timestampProvider
         };

         // No WCF options are accepted, so WcfOptions is always a fresh default instance and
         // Offsite is false.
         return dataTransferDescriptor;
      }

      /// <summary>
      /// For local restore, where only one of primaryOrOffsiteBackupFileWithNoTimestamp must be non-empty
      /// 
      /// </summary>
      /// <param name="primaryOrOffsiteBackupFileWithNoTimestamp"></param>
      /// <param name="restorePath"></param>
      /// <param name="performDelta"></param>
      /// <param name="versionTimestamp"></param>
      /// <param name="treatment"></param>
      /// <param name="temporaryFolder"></param>
      /// <param name="password"></param>
      /// <param name="verificationDatabase"></param>
      /// <param name="overrideFreeSpace"></param>
      /// <param name="sandboxRestore"></param>
      /// <param name="wcfOptions"></param>
      /// <param name="timestampProvider"></param>
      /// <returns></returns>
      public static DataTransferDescriptor GetRestoreDescriptor(string primaryOrOffsiteBackupFileWithNoTimestamp, string restorePath, bool performDelta,
                                                                DateTime versionTimestamp, Treatment.TreatmentType treatment, string temporaryFolder,
                                                                string password = "", string verificationDatabase = "", bool overrideFreeSpace = false,
                                                                bool sandboxRestore = false,
                                                                DataTransferProperties.WcfOptions wcfOptions = null, IPathTimestampProvider timestampProvider = null,
                                                                ILogProvider logger = null)
      {
         // The path argument is routed as in the file backup builder: to the primary slot unless
         // WCF options with ServerSide true are given, then to the offsite slot. Offsite is true
         // for any non-null WCF options, and the target path goes into RestoreFile. With WCF
         // options the primary treatment is forced to CompFull, while the argument still becomes
         // RestoreTreatment. Without WCF options, both primary and restore treatments equal the
         // argument. sandboxRestore goes into SandboxVerification, and FirstBackup is not
         // assigned.
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = "", // not needed for restore
               SourceFile = "", // not needed for restore
               PrimaryBackupFile = (wcfOptions == null || !wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               OffsiteBackupFile = (wcfOptions != null && wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               RestoreFile = restorePath,
               SourceStream = null,
               RestoreStream = null
            },

            Options = new DataTransferProperties.Options
            {
               Restore = true,
               Verification = false,
               FullBackup = false,
               Offsite = (wcfOptions != null),
               ReverseDelta = performDelta,
               Flr = false,
               SandboxVerification = sandboxRestore,
               Express = false,
               IncrementalCbt = false,
               QcdaSupported = false
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = null,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = null,
               PreviousTimestampFilePrimary = null,
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = (wcfOptions == null) ? treatment : Treatment.TreatmentType.CompFull,
               OffsiteTreatment = Treatment.TreatmentType.None,
               RestoreTreatment = treatment,
               Password = password
            },

            WcfOptions = wcfOptions ?? new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            LogProvider = logger ?? new BlankLogProvider(),
            
            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount,
               OverrideFreeSpace = overrideFreeSpace,
               SourceIsCsv = false
            },

            TimestampProvider = timestampProvider
         };

         // OperationTimestamp and the previous primary timestamps are null, and the offsite and
         // retention timestamps keep their defaults. No CBT database or backup and profile
         // providers are set.
         return dataTransferDescriptor;
      }

      /// <summary>
      /// For restores into a stream, where only one of primaryOrOffsiteBackupFileWithNoTimestamp must be non-empty
      /// </summary>
      /// <param name="primaryOrOffsiteBackupFileWithNoTimestamp"></param>
      /// <param name="restoreStream"></param>
      /// <param name="performDelta"></param>
      /// <param name="versionTimestamp"></param>
      /// <param name="treatment"></param>
      /// <param name="temporaryFolder"></param>
      /// <param name="password"></param>
      /// <param name="verificationDatabase"></param>
      /// <param name="overrideFreeSpace"></param>
      /// <param name="sandboxRestore"></param>
      /// <param name="datastoreFreeSpace"></param>
      /// <param name="wcfOptions"></param>
      /// <param name="timestampProvider"></param>
      /// <returns></returns>
      public static DataTransferDescriptor GetRestoreDescriptor(string primaryOrOffsiteBackupFileWithNoTimestamp, Stream restoreStream, bool performDelta,
                                                                DateTime versionTimestamp, Treatment.TreatmentType treatment, string temporaryFolder,
                                                                string password = "", string verificationDatabase = "", bool overrideFreeSpace = false,
                                                                bool sandboxRestore = false, long datastoreFreeSpace = 0L, 
                                                                DataTransferProperties.WcfOptions wcfOptions = null, IPathTimestampProvider timestampProvider = null,
                                                                ILogProvider logger = null)
      {
         // Uses the same routing, flags and treatments as the path-based restore, with three
         // differences: output goes to RestoreStream, RestoreFile is not assigned, and
         // datastoreFreeSpace is recorded in Details.DatastoreFreeSpace (0 when omitted).
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = "", // not needed for restore
               SourceFile = "", // not needed for restore
               PrimaryBackupFile = (wcfOptions == null || !wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               OffsiteBackupFile = (wcfOptions != null && wcfOptions.ServerSide) ? primaryOrOffsiteBackupFileWithNoTimestamp : "",
               SourceStream = null,
               RestoreStream = restoreStream
            },

            Options = new DataTransferProperties.Options
            {
               Restore = true,
               Verification = false,
               FullBackup = false,
               Offsite = (wcfOptions != null),
               ReverseDelta = performDelta,
               Flr = false,
               SandboxVerification = sandboxRestore,
               Express = false,
               IncrementalCbt = false,
               QcdaSupported = false
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = null,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = null,
               PreviousTimestampFilePrimary = null,
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = (wcfOptions == null) ? treatment : Treatment.TreatmentType.CompFull,
               OffsiteTreatment = Treatment.TreatmentType.None,
               RestoreTreatment = treatment,
               Password = password
            },

            WcfOptions = wcfOptions ?? new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            LogProvider = logger ?? new BlankLogProvider(),

            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount,
               OverrideFreeSpace = overrideFreeSpace,
               SourceIsCsv = false,
               DatastoreFreeSpace = datastoreFreeSpace
            },

            TimestampProvider = timestampProvider
         };

         // The restore stream is stored as given, with no null check; ToString reports only
         // whether it is present.
         return dataTransferDescriptor;
      }

      /// <summary>
      /// Builds a single-file (Flr) restore descriptor over the primary backup. Flr is true while
      /// Restore and Verification are false, ReverseDelta is always true, and the caller's
      /// treatment goes only to RestoreTreatment. RestoreFile and both source paths are empty. No
      /// WCF options are accepted, so the transfer is never offsite.
      /// </summary>
      public static DataTransferDescriptor GetFlrDescriptor(string backupFileWithNoTimestamp, DateTime versionTimestamp,
                                                            Treatment.TreatmentType treatment, string temporaryFolder, string password = "",
                                                            string verificationDatabase = "", IPathTimestampProvider timestampProvider = null,
                                                            ILogProvider logger = null)
      {
         // Unlike the other builders, Splitcount is fixed at 2 instead of min(ProcessorCount, 4).
         // On a single-core machine it is 2 where the other builders give 1, and on an 8-core
         // machine it is 2 where they give 4.
         var dataTransferDescriptor = new DataTransferDescriptor
         {
            Files = new DataTransferProperties.Files
            {
               OriginalSourceFile = "", // not needed for flr restore
               SourceFile = "", // not needed for flr restore
               PrimaryBackupFile = backupFileWithNoTimestamp,
               OffsiteBackupFile = "",
               RestoreFile = "",
               SourceStream = null,
               RestoreStream = null
            },

            Options = new DataTransferProperties.Options
            {
               Restore = false,
               Verification = false,
               FullBackup = false,
               Offsite = false,
               ReverseDelta = true,
               Flr = true,
               SandboxVerification = false,
               Express = false,
               IncrementalCbt = false,
               QcdaSupported = false
            },

            Timestamps = new DataTransferProperties.Timestamps
            {
               UseTimestamps = true,
               OperationTimestamp = null,
               VersionTimestamp = versionTimestamp,
               PreviousTimestampBackupPrimary = null,
               PreviousTimestampFilePrimary = null,
            },

            Treatments = new DataTransferProperties.Treatments
            {
               PrimaryTreatment = Treatment.TreatmentType.None,
               OffsiteTreatment = Treatment.TreatmentType.None,
               RestoreTreatment = treatment,
               Password = password
            },

            WcfOptions = new DataTransferProperties.WcfOptions(),

            TemporaryFolder = temporaryFolder,
            VerificationDatabase = verificationDatabase,
            LogProvider = logger ?? new BlankLogProvider(),
            
            // will only restore one file
            Details = new DataTransferProperties.Details
            {
               Throttle = 0,
               Splitcount = 2,
               OverrideFreeSpace = false,
               SourceIsCsv = false
            },

            TimestampProvider = timestampProvider
         };

         // The offsite and retention timestamps keep their defaults, and the CBT paths and the
         // backup and profile providers stay null.
         return dataTransferDescriptor;
      }

      #endregion "Data Transfer Descriptor Builders"

      #endregion "static methods"

      #region "public method overrides"

      /// <summary>
      /// Renders the descriptor as name = value lines ending in CRLF, with blank lines between
      /// groups. It writes the six groups that builders always set, then the loose fields, then
      /// FileNames and FileSizes only when they are non-null. Streams and providers show only their
      /// presence, and the password shows only whether it is non-empty.
      /// </summary>
      public override string ToString()
      {
         // The header line is written before the try, so it is kept even if every later line
         // throws.
         StringBuilder retString = new StringBuilder("--- Data Transfer Descriptor ---\r\n\r\n");

         // Everything sits in one try, so a null group or nested member stops the listing. The
         // text built so far is still returned, followed by an error line.
         try
         {
            // Files
            retString.Append("Files.OriginalSourceFile = " + this.Files.OriginalSourceFile + "\r\n");
            // String concatenation turns a null path into empty text, so a null path and an empty
            // path print the same.
            retString.Append("Files.SourceFile = " + this.Files.SourceFile + "\r\n");
            // PrimaryBackupFile and OffsiteBackupFile show which slot a builder routed the single
            // path into; after a backup or restore builder one of them is empty.
            retString.Append("Files.PrimaryBackupFile = " + this.Files.PrimaryBackupFile + "\r\n");
            retString.Append("Files.OffsiteBackupFile = " + this.Files.OffsiteBackupFile + "\r\n");
            // RestoreFile is assigned only by the path restore builder (the restore path) and the
            // Flr builder (empty).
            retString.Append("Files.RestoreFile = " + this.Files.RestoreFile + "\r\n");
            // Only a null check is made on each stream; the stream itself is not read.
            retString.Append("Files.SourceStream present = " + (this.Files.SourceStream != null).ToString() + "\r\n");
            retString.Append("Files.RestoreStream present = " + (this.Files.RestoreStream != null).ToString() + "\r\n");
            retString.Append("\r\n");

            // Options
            retString.Append("Options.Restore = " + this.Options.Restore + "\r\n");
            retString.Append("Options.Verification = " + this.Options.Verification + "\r\n");
            retString.Append("Options.SandboxVerification = " + this.Options.SandboxVerification + "\r\n");
            retString.Append("Options.FullBackup = " + this.Options.FullBackup + "\r\n");
            // FirstBackup is true only for a full backup also flagged first. The verification
            // builder sets it false, and the restore and Flr builders leave it unassigned.
            retString.Append("Options.FirstBackup = " + this.Options.FirstBackup + "\r\n");
            retString.Append("Options.Offsite = " + this.Options.Offsite + "\r\n");
            // ReverseDelta is the caller's performDelta for backups and restores, and always true
            // for verification and Flr.
            retString.Append("Options.ReverseDelta = " + this.Options.ReverseDelta + "\r\n");
            retString.Append("Options.IncrementalCbt = " + this.Options.IncrementalCbt + "\r\n");
            // QcdaSupported can be true only through the stream backup builder.
            retString.Append("Options.QcdaSupported = " + this.Options.QcdaSupported + "\r\n");
            retString.Append("Options.Flr = " + this.Options.Flr + "\r\n");
            // Every builder sets Express to false.
            retString.Append("Options.Express = " + this.Options.Express + "\r\n");
            retString.Append("\r\n");

            // Timestamps
            retString.Append("Timestamps.UseTimestamps = " + this.Timestamps.UseTimestamps + "\r\n");
            // A null nullable timestamp prints as empty text, as OperationTimestamp does after a
            // restore builder. Non-null values use DateTime's current-culture format.
            retString.Append("Timestamps.OperationTimestamp = " + this.Timestamps.OperationTimestamp + "\r\n");
            retString.Append("Timestamps.VersionTimestamp = " + this.Timestamps.VersionTimestamp + "\r\n");
            retString.Append("Timestamps.PreviousTimestampBackupPrimary = " + this.Timestamps.PreviousTimestampBackupPrimary + "\r\n");
            retString.Append("Timestamps.PreviousTimestampFilePrimary = " + this.Timestamps.PreviousTimestampFilePrimary + "\r\n");
            // The offsite previous timestamps are non-null only after a file backup built with
            // server-side WCF options and non-MinValue arguments.
            retString.Append("Timestamps.PreviousTimestampBackupOffsite = " + this.Timestamps.PreviousTimestampBackupOffsite + "\r\n");
            retString.Append("Timestamps.PreviousTimestampFileOffsite = " + this.Timestamps.PreviousTimestampFileOffsite + "\r\n");
            retString.Append("\r\n");

            // Treatments
            retString.Append("Treatments.PrimaryTreatment = " + this.Treatments.PrimaryTreatment + "\r\n");
            // OffsiteTreatment is other than None only after a file backup built with WCF options.
            retString.Append("Treatments.OffsiteTreatment = " + this.Treatments.OffsiteTreatment + "\r\n");
            retString.Append("Treatments.RestoreTreatment = " + this.Treatments.RestoreTreatment + "\r\n");
            // Only whether the password is non-empty is written, never its value; null and empty
            // both print False.
            retString.Append("Treatments.Password populated = " + !string.IsNullOrEmpty(this.Treatments.Password) + "\r\n");
            retString.Append("\r\n");

            // WcfOptions
            retString.Append("WcfOptions = " + (this.WcfOptions == null ? "null" : "instantiated") + "\r\n");
            // These null guards matter only when WcfOptions was set to null after construction,
            // since every builder stores a non-null instance.
            retString.Append("WcfOptions.ServerSide = " + (this.WcfOptions == null ? "null" : this.WcfOptions.ServerSide.ToString()) + "\r\n");
            if (this.WcfOptions != null)
            {
               // Each nested WCF member is guarded separately; SessionId, VmId and FileId are
               // concatenated directly without guards.
               retString.Append("WcfOptions.WanConnectionDetails = " + (this.WcfOptions.WanConnectionDetails == null ? "null" : this.WcfOptions.WanConnectionDetails.ToString()) + "\r\n");
               retString.Append("WcfOptions.SessionId = " + this.WcfOptions.SessionId + "\r\n");
               retString.Append("WcfOptions.VmId = " + this.WcfOptions.VmId + "\r\n");
               retString.Append("WcfOptions.FileId = " + this.WcfOptions.FileId + "\r\n");
               // The server backup location contributes the text from its own GetDetailsForLogging
               // instead of ToString.
               retString.Append("WcfOptions.ServerBackupLocation = " + (this.WcfOptions.ServerBackupLocation == null ? "null" : this.WcfOptions.ServerBackupLocation.GetDetailsForLogging()) + "\r\n");
               // PushToClient is reported only as null or instantiated.
               retString.Append("WcfOptions.PushToClient = " + (this.WcfOptions.PushToClient == null ? "null" : "instantiated") + "\r\n");
            }
            retString.Append("\r\n");

            // Details
            retString.Append("Details.Throttle = " + this.Details.Throttle + "\r\n");
            // Splitcount shows the builder's choice: the min(ProcessorCount, 4) cap, or 2 for Flr.
            retString.Append("Details.Splitcount = " + this.Details.Splitcount + "\r\n");
            retString.Append("Details.OverrideFreeSpace = " + this.Details.OverrideFreeSpace + "\r\n");
            retString.Append("Details.ProgressDebugLogging = " + this.Details.ProgressDebugLogging + "\r\n");
            retString.Append("Details.TransferDebugLogging = " + this.Details.TransferDebugLogging + "\r\n");
            retString.Append("Details.DebugVerification = " + this.Details.DebugVerification + "\r\n");
            retString.Append("Details.SourceIsCsv = " + this.Details.SourceIsCsv + "\r\n");
            // DatastoreFreeSpace is set only by the stream restore builder.
            retString.Append("Details.DatastoreFreeSpace = " + this.Details.DatastoreFreeSpace + "\r\n");
            retString.Append("\r\n");

            // the rest
            retString.Append("TemporaryFolder = " + this.TemporaryFolder + "\r\n");
            retString.Append("VerificationDatabase = " + this.VerificationDatabase + "\r\n");
            retString.Append("CbtDatabase = " + this.CbtDatabase + "\r\n");
            // CbtDatabaseAllActive is non-null only after the stream backup builder.
            retString.Append("CbtDatabaseAllActive = " + this.CbtDatabaseAllActive + "\r\n");
            // Providers are shown only as null or active. After any builder LogProvider prints
            // active, because a blank provider replaces a missing logger.
            retString.Append("LogProvider = " + (this.LogProvider == null ? "null" : "active") + "\r\n");
            retString.Append("TimestampProvider = " + (this.TimestampProvider == null ? "null" : "active") + "\r\n");
            retString.Append("BackupProvider = " + (this.BackupProvider == null ? "null" : "active") + "\r\n");
            retString.Append("ProfileFolderProvider = " + (this.ProfileFolderProvider == null ? "null" : "active") + "\r\n");

            // File names are printed only when FileNames was assigned. Inside, every nested group
            // is dereferenced without guards, so a null group such as Offsite ends the listing in
            // the catch, with the lines before it kept.
            if (this.FileNames != null)
            {
               retString.Append("\r\n");
               // File names - source
               retString.Append("FileNames.Source.Main.OriginalVmFilePath = " + this.FileNames.Source.Main.OriginalVmFilePath + "\r\n");
               retString.Append("FileNames.Source.Main.VssFilePath = " + this.FileNames.Source.Main.VssFilePath + "\r\n");
               retString.Append("FileNames.Source.TempFolder.SignatureDbNew = " + this.FileNames.Source.TempFolder.SignatureDbNew + "\r\n");
               retString.Append("FileNames.Source.TempFolder.SignatureDbSeed = " + this.FileNames.Source.TempFolder.SignatureDbSeed + "\r\n");
               retString.Append("FileNames.Source.TempFolder.SignatureDbVerification = " + this.FileNames.Source.TempFolder.SignatureDbVerification + "\r\n");
               retString.Append("FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy = " + this.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy + "\r\n");
               retString.Append("FileNames.Source.TempFolder.PagingDb = " + this.FileNames.Source.TempFolder.PagingDb + "\r\n");
               retString.Append("FileNames.Source.TempFolder.RestoreDb = " + this.FileNames.Source.TempFolder.RestoreDb + "\r\n");
               retString.Append("FileNames.Source.TempFolder.DeltaDbPlain = " + this.FileNames.Source.TempFolder.DeltaDbPlain + "\r\n");
               retString.Append("FileNames.Source.TempFolder.DeltaDbTreated = " + this.FileNames.Source.TempFolder.DeltaDbTreated + "\r\n");
               retString.Append("FileNames.Source.TempFolder.DeltaDbCombined = " + this.FileNames.Source.TempFolder.DeltaDbCombined + "\r\n");
               retString.Append("FileNames.Source.TempFolder.ExtentsDb = " + this.FileNames.Source.TempFolder.ExtentsDb + "\r\n");
               retString.Append("FileNames.Source.TempFolder.ExtentsDbPrevious = " + this.FileNames.Source.TempFolder.ExtentsDbPrevious + "\r\n");
               retString.Append("FileNames.Source.TempFolder.DtRestoreExpress = " + this.FileNames.Source.TempFolder.DtRestoreExpress + "\r\n");
               // RestoreLocation.RestorePath is a different field from Files.RestoreFile, which is
               // printed in the Files group.
               retString.Append("FileNames.Source.RestoreLocation.RestorePath = " + this.FileNames.Source.RestoreLocation.RestorePath + "\r\n");

               retString.Append("\r\n");
               // File names - primary
               retString.Append("FileNames.Primary.Main.PrimaryNew = " + this.FileNames.Primary.Main.PrimaryNew + "\r\n");
               retString.Append("FileNames.Primary.Main.PrimaryNoTs = " + this.FileNames.Primary.Main.PrimaryNoTs + "\r\n");
               retString.Append("FileNames.Primary.Main.PrimaryTs = " + this.FileNames.Primary.Main.PrimaryTs + "\r\n");
               retString.Append("FileNames.Primary.Main.PrimaryInter = " + this.FileNames.Primary.Main.PrimaryInter + "\r\n");
               retString.Append("FileNames.Primary.Main.PrimaryUpdating = " + this.FileNames.Primary.Main.PrimaryUpdating + "\r\n");
               retString.Append("FileNames.Primary.Main.PrimaryRolledBack = " + this.FileNames.Primary.Main.PrimaryRolledBack + "\r\n");
               retString.Append("FileNames.Primary.Main.DeltaFile = " + this.FileNames.Primary.Main.DeltaFile + "\r\n");
               retString.Append("FileNames.Primary.Helper.SignatureDb = " + this.FileNames.Primary.Helper.SignatureDb + "\r\n");
               retString.Append("FileNames.Primary.Helper.PagingDb = " + this.FileNames.Primary.Helper.PagingDb + "\r\n");
               retString.Append("FileNames.Primary.Helper.PagingDbPrevious = " + this.FileNames.Primary.Helper.PagingDbPrevious + "\r\n");
               retString.Append("FileNames.Primary.Helper.RestoreDb = " + this.FileNames.Primary.Helper.RestoreDb + "\r\n");
               retString.Append("FileNames.Primary.Helper.ExtentsDb = " + this.FileNames.Primary.Helper.ExtentsDb + "\r\n");
               retString.Append("FileNames.Primary.Helper.ExtentsDbPrevious = " + this.FileNames.Primary.Helper.ExtentsDbPrevious + "\r\n");
               retString.Append("FileNames.Primary.Helper.DtRestoreExpress = " + this.FileNames.Primary.Helper.DtRestoreExpress + "\r\n");
               retString.Append("FileNames.Primary.RollbackFolder.SignatureDb = " + this.FileNames.Primary.RollbackFolder.SignatureDb + "\r\n");
               retString.Append("FileNames.Primary.RollbackFolder.DeltaDbCombined = " + this.FileNames.Primary.RollbackFolder.DeltaDbCombined + "\r\n");

               // The offsite names include the S8 delta database variants, which have no primary
               // counterpart in this listing.
               retString.Append("\r\n");
               // File names - offsite
               retString.Append("FileNames.Offsite.Main.DumpFile = " + this.FileNames.Offsite.Main.DumpFile + "\r\n");
               retString.Append("FileNames.Offsite.Main.OffsiteNoTs = " + this.FileNames.Offsite.Main.OffsiteNoTs + "\r\n");
               retString.Append("FileNames.Offsite.Main.OffsiteTs = " + this.FileNames.Offsite.Main.OffsiteTs + "\r\n");
               retString.Append("FileNames.Offsite.Main.OffsiteInter = " + this.FileNames.Offsite.Main.OffsiteInter + "\r\n");
               retString.Append("FileNames.Offsite.Main.OffsiteUpdating = " + this.FileNames.Offsite.Main.OffsiteUpdating + "\r\n");
               retString.Append("FileNames.Offsite.Main.OffsiteRolledBack = " + this.FileNames.Offsite.Main.OffsiteRolledBack + "\r\n");
               retString.Append("FileNames.Offsite.Main.DeltaFile = " + this.FileNames.Offsite.Main.DeltaFile + "\r\n");
               retString.Append("FileNames.Offsite.Main.DeltaPrevFile = " + this.FileNames.Offsite.Main.DeltaPrevFile + "\r\n");
               retString.Append("FileNames.Offsite.Helper.SignatureDb = " + this.FileNames.Offsite.Helper.SignatureDb + "\r\n");
               retString.Append("FileNames.Offsite.Helper.PagingDb = " + this.FileNames.Offsite.Helper.PagingDb + "\r\n");
               retString.Append("FileNames.Offsite.Helper.PagingDbPrevious = " + this.FileNames.Offsite.Helper.PagingDbPrevious + "\r\n");
               retString.Append("FileNames.Offsite.Helper.RestoreDb = " + this.FileNames.Offsite.Helper.RestoreDb + "\r\n");
               retString.Append("FileNames.Offsite.Helper.ExtentsDb = " + this.FileNames.Offsite.Helper.ExtentsDb + "\r\n");
               retString.Append("FileNames.Offsite.Helper.DtRestoreExpress = " + this.FileNames.Offsite.Helper.DtRestoreExpress + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb = " + this.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.SignatureDbSeedForDumpVerification = " + this.FileNames.Offsite.TempFolder.SignatureDbSeedForDumpVerification + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.PagingDb = " + this.FileNames.Offsite.TempFolder.PagingDb + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.RestoreDb = " + this.FileNames.Offsite.TempFolder.RestoreDb + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbPlain = " + this.FileNames.Offsite.TempFolder.DeltaDbPlain + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbTreated = " + this.FileNames.Offsite.TempFolder.DeltaDbTreated + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbCombined = " + this.FileNames.Offsite.TempFolder.DeltaDbCombined + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbPlainS8 = " + this.FileNames.Offsite.TempFolder.DeltaDbPlainS8 + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbTreatedS8 = " + this.FileNames.Offsite.TempFolder.DeltaDbTreatedS8 + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DeltaDbCombinedS8 = " + this.FileNames.Offsite.TempFolder.DeltaDbCombinedS8 + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.ExtentsDb = " + this.FileNames.Offsite.TempFolder.ExtentsDb + "\r\n");
               retString.Append("FileNames.Offsite.TempFolder.DtRestoreExpress = " + this.FileNames.Offsite.TempFolder.DtRestoreExpress + "\r\n");
               retString.Append("FileNames.Offsite.RollbackFolder.SignatureDb = " + this.FileNames.Offsite.RollbackFolder.SignatureDb + "\r\n");
               retString.Append("FileNames.Offsite.RollbackFolder.DeltaDbCombined = " + this.FileNames.Offsite.RollbackFolder.DeltaDbCombined + "\r\n");
            }
            
            // Sizes are printed only when FileSizes was assigned. Unlike the rest of the output,
            // the source, primary and offsite size groups have no blank lines between them, and
            // one trailing blank line closes the block.
            if (this.FileSizes != null)
            {
               retString.Append("\r\n");
               // Source file sizes
               retString.Append("FileSizes.Source.OriginalVmFileSize = " + this.FileSizes.Source.OriginalVmFileSize + "\r\n");
               retString.Append("FileSizes.Source.VssFileSize = " + this.FileSizes.Source.VssFileSize + "\r\n");
               retString.Append("FileSizes.Source.StreamFileSize = " + this.FileSizes.Source.StreamFileSize + "\r\n");
               retString.Append("FileSizes.Source.ScanCbtChangesPlainText = " + this.FileSizes.Source.ScanCbtChangesPlaintext + "\r\n");
               retString.Append("FileSizes.Source.ScanCbtChangesTreated = " + this.FileSizes.Source.ScanCbtChangesTreated + "\r\n");
               retString.Append("FileSizes.Source.RestoreVersionSizeActive = " + this.FileSizes.Source.RestoreVersionSizeActive + "\r\n");

               // Primary file sizes
               retString.Append("FileSizes.Primary.LatestSizeExistingPlaintext = " + this.FileSizes.Primary.LatestSizeExistingPlaintext + "\r\n");
               retString.Append("FileSizes.Primary.LatestSizeExistingTreated = " + this.FileSizes.Primary.LatestSizeExistingTreated + "\r\n");
               retString.Append("FileSizes.Primary.LatestSizeUpdatedPlaintext = " + this.FileSizes.Primary.LatestSizeUpdatedPlaintext + "\r\n");
               retString.Append("FileSizes.Primary.LatestSizeUpdatedTreated = " + this.FileSizes.Primary.LatestSizeUpdatedTreated + "\r\n");
               retString.Append("FileSizes.Primary.DeltaFileSizePlaintext = " + this.FileSizes.Primary.DeltaFileSizePlaintext + "\r\n");
               retString.Append("FileSizes.Primary.DeltaFileSizeTreated = " + this.FileSizes.Primary.DeltaFileSizeTreated + "\r\n");
               retString.Append("FileSizes.Primary.RestoreVersionSizePlainText = " + this.FileSizes.Primary.RestoreVersionSizePlainText + "\r\n");

               // Offsite file sizes
               retString.Append("FileSizes.Offsite.DumpChangesPlaintext = " + this.FileSizes.Offsite.DumpChangesPlaintext + "\r\n");
               retString.Append("FileSizes.Offsite.DumpChangesTreated = " + this.FileSizes.Offsite.DumpChangesTreated + "\r\n");
               retString.Append("FileSizes.Offsite.LatestSizeExistingPlaintext = " + this.FileSizes.Offsite.LatestSizeExistingPlaintext + "\r\n");
               retString.Append("FileSizes.Offsite.LatestSizeExistingTreated = " + this.FileSizes.Offsite.LatestSizeExistingTreated + "\r\n");
               retString.Append("FileSizes.Offsite.LatestSizeUpdatedPlaintext = " + this.FileSizes.Offsite.LatestSizeUpdatedPlaintext + "\r\n");
               retString.Append("FileSizes.Offsite.LatestSizeUpdatedTreated = " + this.FileSizes.Offsite.LatestSizeUpdatedTreated + "\r\n");
               retString.Append("FileSizes.Offsite.DeltaFileSizePlaintext = " + this.FileSizes.Offsite.DeltaFileSizePlaintext + "\r\n");
               retString.Append("FileSizes.Offsite.DeltaFileSizeTreated = " + this.FileSizes.Offsite.DeltaFileSizeTreated + "\r\n");
               retString.Append("FileSizes.Offsite.RestoreVersionSizePlainText = " + this.FileSizes.Offsite.RestoreVersionSizePlainText + "\r\n");

               retString.Append("\r\n");
            }
         }
         catch (Exception ex)
         {
            // Appends only the exception message, without type or stack trace, after whatever was
            // written before the failure, so ToString returns text instead of passing the error
            // on.
            retString.Append("\r\nCannot convert Data Transfer Descriptor to string: " + ex.Message);
         }

         // Concatenating the StringBuilder with a string calls its ToString, and the two extra
         // CRLFs end the output with a blank line after the last section.
         return (retString + "\r\n\r\n");
      }

      #endregion "public method overrides"
   }
}
