/*
 * Backs up one VMware virtual machine into a deduplicated repository through three overridden
 * backup-controller hooks. PlatformSpecificPreBackupCalls sets up per-disk changed-block-tracking
 * (CBT) status, takes a guest-coordinated snapshot, checks the clocks, stores the VM configuration
 * and builds the list of disks plus one config entry. MainBackupOperations then picks a backup
 * type for each disk and collects its changed ranges. It turns each modified disk into a
 * SourceDescriptor and hands them all to a dedup transfer, while a timer keeps the host and guest
 * sessions alive. PlatformSpecificReleaseOperations then tells the guest helper and the VMware
 * provider to release the snapshot. The phases pass state to each other through the instance
 * fields, so each one relies on the earlier ones having run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Threading;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tools;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Guest;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.CommonControllers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer;
using Lannoto.Providers.OffsisteServer;
using Lannoto.Providers.VMWare;
using Lannoto.Resources.Strings;
using Lannoto.Providers.ControllersV7.Helpers;
using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
   /// <summary>
   /// The per-disk lists are filled with Add and are only cleared or replaced on failure paths, so
   /// one instance serves one backup run.
   /// </summary>
   public class VmwareBackupController : BaseBackupController
   {
      #region Fields

      // Platform specific fields
      private IVmwareBackupProvider vmwareBackupProvider;
      /// <summary>
      /// Replaced by a fresh, empty VmwareConfigFile in SaveConfig and attached to the config entry
      /// that GetBackupSourceFiles appends; the configuration bytes themselves go to the repository
      /// separately.
      /// </summary>
      private VmwareConfigFile configFile;
      /// <summary>
      /// Set in PerformVmwareVss and stays null if that method fails before obtaining it, which is
      /// why the keep-alive handler and the release code both check it.
      /// </summary>
      private IVmwareGuestHelperProvider guestHelperProvider;
      /// <summary>
      /// Outcome of the guest shadow copy. Its Result drives the snapshot bookkeeping, decides
      /// whether the keep-alive pings the guest and selects the release steps. It is null until
      /// PerformShadowCopy returns, and in that case release does nothing.
      /// </summary>
      private OperationDetails guestOperationDetails;
      /// <summary>
      /// CBT state per disk, keyed by the file name of the VMDK path built from each UUID;
      /// HandleCbtLogic demands an entry for every modified disk's BackupFileName. Not readonly
      /// because the failure path in HandlePreliminarlyCbtLogic replaces the whole list.
      /// </summary>
      private SortedList<string, BackupCbtStatus> diskCbtStatus;
      /// <summary>
      /// Chosen read strategy per disk, keyed by BackupFileName, written by HandleCbtLogic or
      /// rebuilt by HandleGetChangedBlocksFailed. GetSourceDescriptors indexes it for every
      /// descriptor it builds, so each modified non-config disk must have exactly one entry.
      /// </summary>
      private readonly SortedList<string, CbtDecision> backupTypeDecisions;
      /// <summary>
      /// True when a reset flag file from an earlier postponed run was present; it then stops
      /// HandleGetChangedBlocksFailed from scheduling another retry unless that call is forced.
      /// </summary>
      private bool resetCbtFlagFileFound;
      /// <summary>
      /// Starts from the stored backup settings and is overwritten by a live guest query only when
      /// log truncation is requested, the only decision it feeds.
      /// </summary>
      private VssAgentStatus agentStatus;

      #endregion

      #region Constructor

      /// <summary>
      /// Only the two lookup lists and the flag are prepared here, so the later Add calls have a
      /// list to write into; providers and snapshot state are created by the pre-backup hook.
      /// </summary>
      public VmwareBackupController( Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "" )
         : base( job, providerFactory, logProvider, remote, remoteInvokerAddress )
      {
         diskCbtStatus = new SortedList<string, BackupCbtStatus>();
         backupTypeDecisions = new SortedList<string, CbtDecision>();
         resetCbtFlagFileFound = false;
      }

      #endregion

      #region Methods (protected)

      /// <summary>
      /// Maps each disk to a BackupSourceFile whose SourcePath is built from the disk UUID, then
      /// appends exactly one config entry keyed by the config path. Example: disks A and B give
      /// three entries, with A and B first and the config entry last. Later loops recognise that
      /// entry by its key and leave it out of CBT handling and descriptor building.
      /// </summary>
      private List<BackupSourceFile> GetBackupSourceFiles( IEnumerable<Vmdk> virtualDisks )
      {
         Log( MethodBase.GetCurrentMethod().Name, "Getting backup source files" );

         var backupFiles = new List<BackupSourceFile>();

         // Add virtual disks...
         foreach ( var vmdk in virtualDisks )
         {
            // Null disks are skipped without a log entry or error.
            if ( vmdk != null )
            {
               Log( MethodBase.GetCurrentMethod().Name, "Adding: " + vmdk.Uuid + " (" + vmdk.Filename + " / Key = " + vmdk.Key + ")" );

               // VssPath carries the UUID and PlatformPath the datastore file name; capacity,
               // change id and datastore are copied unchanged from what the provider reported.
               backupFiles.Add( new BackupSourceFile
               {
                  SourcePath = BackupProvider.GetVmdkPath( vmdk.Uuid ),
                  PlatformPath = vmdk.Filename,
                  VssPath = vmdk.Uuid,
                  IsVmwareConfigFile = false,
                  Key = vmdk.Key,
                  DiskCapacity = vmdk.DiskCapacity,
                  ChangeId = vmdk.ChangeId,
                  DataStore = vmdk.Datastore
               } );
            }
         }


         // Add config files
         Log( MethodBase.GetCurrentMethod().Name, "Adding config file" );
         // The config entry has no capacity or change id and carries the VmwareConfigFile object
         // set by SaveConfig, so SaveConfig must run before this.
         backupFiles.Add( new BackupSourceFile
         {
            SourcePath = Paths.Combine( FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile ),
            Key = FileAndFolderNames.ConfigPath,
            VmwareConfigFile = configFile,
            IsVmwareConfigFile = true
         } );


         return backupFiles;
      }

      /// <summary>
      /// Opens the existing repository and realm with FileMode.Open, so neither is created here.
      /// Records the realm base path in RealmPath, then writes the VM configuration stream under
      /// the cluster and VM ids with the tag "VMW", the snapshot VersionTime and EncKey.
      /// VersionTime must already have been set by PerformVmwareVss.
      /// </summary>
      private void SaveConfig()
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         Log(methodName, "Saving config...");

         var rp = new RepositoryProvider(BackupLocation,ConfigurationProvider,TemporaryFolderProvider.FolderPath,Logger,Lannoto.Resources.Strings.FileAndFolderNames.V7BasePath);
         rp.Open(FileMode.Open);
         rp.SelectRealm(this.RealmId, FileMode.Open);
         this.RealmPath = rp.SelectedRealmPathProvider.RealmBasePath;

         configFile = new VmwareConfigFile();

         var stream = vmwareBackupProvider.GetVirtualMachineConfigStream();
         // The stream is rewound so the repository reads it from the first byte, whatever position
         // the provider left it at.
         stream.Position = 0;

         rp.PutVmConfigFile(null, Job.ClusterId, VirtualMachine.VirtualMachineSystemId, "VMW", BackupParameters.VersionTime, stream, this.EncKey);

         Log(methodName, "Config Saved");
      }

      

      /// <summary>
      /// Copies a guest agent log archive into the guest-log folder under the log parent folder.
      /// Every failure, including a missing source path, is logged and swallowed, so collecting
      /// logs can never fail the backup.
      /// </summary>
      private void SaveGuestLogFiles( string logFilePath )
      {
         var methodName = MethodBase.GetCurrentMethod().Name;

         // Try to save log files, ignore failures

         try
         {
            // An empty path is turned into an exception on purpose, so it goes through the same
            // log-and-ignore route as a real copy error.
            if ( string.IsNullOrEmpty( logFilePath ) )
               throw new ArgumentNullException();

            // The name is the operation-time extension without its first character, then the VM
            // name, then the last four characters of the VM system id. Example: VM web01 with id
            // vm-10234 gives <extension>_web01_0234.zip. An id shorter than four characters makes
            // Substring throw, which the catch below logs.
            var destinationPath = ProviderFactory.PathTimestampProvider.GetDateTimeExtension( Job.OperationTime ).Substring( 1 );
            destinationPath = destinationPath + "_" + Job.VmName + "_" +
                              Job.VirtualMachineSystemId.Substring( Job.VirtualMachineSystemId.Length - 4 ) + ".zip";
            destinationPath =
               Paths.Combine(
                  Path.Combine( ProviderFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.GuestLogFolder ),
                  destinationPath );

            FileOp.SafeCopy( logFilePath, destinationPath );
         }
         catch ( Exception ex )
         {
            Log( methodName, "Cannot get Guest Agent log files!", ex );
         }
      }

      /// <summary>
      /// Asks the guest helper for a shadow copy and turns its result into BackupParameters: the
      /// snapshot result, the optional VSS component document, VersionTime and any warning message.
      /// Any exception, including the one raised on purpose for unknown results, ends as
      /// FullFailure with a critical message and a ControllerException, so a failed snapshot stops
      /// the backup.
      /// </summary>
      private void PerformVmwareVss()
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         string agentLogFilePathPath = null;

         try
         {
            ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";
            SetProgressObject( ProgressObject );
            Log(methodName, "PERFORMING VSS...");

            Log(methodName, "Getting Vmware guest provider...");
            guestHelperProvider = ProviderFactory.GetVmwareGuestHelperProvider( HostMachine, VirtualMachine, vmwareBackupProvider,
                                                                                TemporaryFolderProvider.FolderPath, Logger );

            Log(methodName, "Calling PerformSnapshot");
            // agentStatus is used only for the truncation decision, so it is refreshed from the
            // guest only when truncation is on.
            agentStatus = VirtualMachine.BackupSettings.VssAgentStatus;
            Log(methodName, "Current status of agent from Backup Settings = " + agentStatus);

            Log(methodName, "Truncate logs set to: " + VirtualMachine.BackupSettings.TruncateLogs);
            if ( VirtualMachine.BackupSettings.TruncateLogs )
            {
               Exception outEx;
               agentStatus = guestHelperProvider.CheckServiceStatus( out outEx );
               Log(methodName, "Guest helper returned agent status of: " + agentStatus);
               // AgentStatus receives the live guest status only on this path; otherwise it keeps
               // whatever value it already had.
               AgentStatus = agentStatus;

               // A failed status query does not stop the backup; the status returned with it still
               // decides whether logs are truncated.
               if ( outEx != null )
               {
                  Log(methodName, "Guest helper returned exception", outEx);
               }
            }

            // Truncation is requested only when the user asked for it and the agent reported Ok;
            // SkipVss is passed through as configured. The out values are filled here and reused
            // later by the keep-alive and the release step.
            guestHelperProvider.PerformShadowCopy( ( VirtualMachine.BackupSettings.TruncateLogs && agentStatus == VssAgentStatus.Ok ),
                                                   VirtualMachine.BackupSettings.SkipVss,
                                                   out agentLogFilePathPath,
                                                   out guestOperationDetails );

            Log(methodName, "Perform snapshot returned: " + guestOperationDetails.Result);

            // Guest logs are saved here only for outcomes other than Success and CrashConsistent.
            // For those two, the release step later calls BackupComplete and saves the log archive
            // it returns.
            if ( guestOperationDetails.Result != OperationResult.CrashConsistent &&
                  guestOperationDetails.Result != OperationResult.Success &&
                  !string.IsNullOrEmpty( agentLogFilePathPath ) )
               SaveGuestLogFiles( agentLogFilePathPath );

            // Success-like outcomes take the quiesced snapshot time and keep the component
            // document. Crash-consistent outcomes take the non-quiesced time, set no
            // SnapshotMetadata and mark the result Warnings.
            switch ( guestOperationDetails.Result )
            {
               case OperationResult.UnsupportedOsButSuccess:
               case OperationResult.Success:
                  BackupParameters.SnapshotResult = SnapshotResult.Successful;
                  BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                  BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(
                      createQuiesceSnapshot: true);
                  break;

               // A timeout still counts as Successful. A warning is added if the guest returned an
               // error. Without one, a warning flagged as a VSS agent error is added only when log
               // truncation was requested; otherwise the timeout passes with no message.
               case OperationResult.Timeout:
                  BackupParameters.SnapshotResult = SnapshotResult.Successful;
                  BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                  BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(
                      createQuiesceSnapshot: true);
                  Log(methodName, "Adding VSS warning..");
                  if ( guestOperationDetails.LannotoError != null )
                  {
                     BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException( DateTime.Now,
                         new Exception("ALTERR_VMWAREBACKUPCONTROLLER_851", guestOperationDetails.LannotoError),
                         Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning, false );
                     AddErrorMessage( BackupParameters.SnapshotErrorMessage );
                     WarningIcon = true;
                  }
                  else
                  {
                     if ( VirtualMachine.BackupSettings.TruncateLogs )
                     {
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException( DateTime.Now,
                            new Exception("ALTERR_VMWAREBACKUPCONTROLLER_852"), Job.ID,
                                                                                                        ErrorMessageOperationType.Backup,
                                                                                                        ErrorMessageSeverity.Warning );
                        BackupParameters.SnapshotErrorMessage.VssAgentError = true;
                        AddErrorMessage( BackupParameters.SnapshotErrorMessage );
                        WarningIcon = true;
                     }
                  }
                  break;

               // The guest error is kept as the inner exception of the warning, so the message
               // shows why quiescing did not happen.
               case OperationResult.CrashConsistent:
                  BackupParameters.SnapshotResult = SnapshotResult.Warnings;
                  BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(
                      createQuiesceSnapshot: false);
                  BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException (
                      DateTime.Now,
                      new Exception(
                          "ALTERR_VMWAREBACKUPCONTROLLER_853",
                          guestOperationDetails.LannotoError),
                      Job.ID,
                      ErrorMessageOperationType.Backup,
                      ErrorMessageSeverity.Warning,
                      false);
                  AddErrorMessage( BackupParameters.SnapshotErrorMessage );
                  WarningIcon = true;
                  break;

               case OperationResult.VmwareToolsNotRespondingCrashConsistent:
                  BackupParameters.SnapshotResult = SnapshotResult.Warnings;
                  BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(
                      createQuiesceSnapshot: false);
                  BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                      DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_854", guestOperationDetails.VmwareToolsError),
                                                                                                 Job.ID, ErrorMessageOperationType.Backup,
                                                                                                 ErrorMessageSeverity.Warning, false );
                  AddErrorMessage( BackupParameters.SnapshotErrorMessage );
                  WarningIcon = true;
                  break;

               // When the user chose SkipVss, this outcome is set back to Successful with no
               // message. Otherwise the warning wraps the VMware Tools error, or the guest error
               // when the tools error is null.
               case OperationResult.VmwareToolsNotRespondingCrashConsistentLegacy:
                  BackupParameters.SnapshotResult = SnapshotResult.Warnings;
                  BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(
                      createQuiesceSnapshot: false);

                  if ( !VirtualMachine.BackupSettings.SkipVss )
                  {
                     Log(methodName, "Adding VSS warning..");
                     if ( guestOperationDetails.VmwareToolsError != null )
                     {
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                            DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_855",
                                                        guestOperationDetails.VmwareToolsError), Job.ID, ErrorMessageOperationType.Backup,
                                                                                                     ErrorMessageSeverity.Warning, false );
                     }
                     else
                     {
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                            DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_856", guestOperationDetails.LannotoError), Job.ID,
                                                                                                       ErrorMessageOperationType.Backup,
                                                                                                       ErrorMessageSeverity.Warning, false );
                     }

                     AddErrorMessage( BackupParameters.SnapshotErrorMessage );
                     WarningIcon = true;
                  }
                  else
                  {
                     Log(methodName, "User selected crash consistent - not issuing warning.");
                     BackupParameters.SnapshotResult = SnapshotResult.Successful;
                  }
                  break;

               // Unknown and unlisted results throw; the outer catch turns this into a full
               // snapshot failure carrying the crash-consistent exception.
               case OperationResult.UnknownError:
               default:
                  throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_857", guestOperationDetails.CrashConsistentException);
            }

            // Drops sub-second precision and labels the time as UTC without converting it.
            // Example: 10:15:42.731 becomes 10:15:42 with Kind Utc and the same clock value.
            BackupParameters.VersionTime = new DateTime( BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month,
                                                         BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour,
                                                         BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second,
                                                         DateTimeKind.Utc );
         }

         catch ( Exception ex )
         {
            // Everything thrown above lands here, including a failure to create the guest helper,
            // with the original exception kept as the inner exception of the critical message.
            BackupParameters.SnapshotResult = SnapshotResult.FullFailure;
            BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException( DateTime.Now,
                new Exception("ALTERR_VMWAREBACKUPCONTROLLER_858", ex), Job.ID, ErrorMessageOperationType.Backup,
                                                                                            ErrorMessageSeverity.Critical );
            throw new ControllerException( BaseResult.Fail, BackupParameters.SnapshotErrorMessage );
         }
      }

      /// <summary>
      /// The steps run in a fixed order. The VMware provider must exist before the CBT pre-check,
      /// and the snapshot must set VersionTime before the clock comparison and before SaveConfig
      /// stamps the configuration with it. Disks are listed only after the snapshot.
      /// </summary>
      protected override void PlatformSpecificPreBackupCalls()
      {
         string methodName = MethodBase.GetCurrentMethod().Name;
         Log(methodName, "Starting platform specific calls...");

         vmwareBackupProvider = ProviderFactory.GetVmwareBackupProvider( Logger, HostMachine, VirtualMachine );
         Log(methodName, "Got Vmware backup provider, checking CBT status...");

         HandlePreliminarlyCbtLogic();

         // Perform Vmware VSS
         PerformVmwareVss();

         // Log snapshot time compared to last backup version time
         Log(methodName, "LastSuccessfulBackupForTimezoneCheck = " + LastSuccessfulBackupForTimezoneCheck.ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ));
         Log(methodName, "BackupParameters.VersionTime = " + BackupParameters.VersionTime.ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ));

         // MinValue means there is no earlier successful backup, and the check is skipped.
         // Otherwise both times are cut to whole seconds with unspecified Kind and compared. If
         // the last success is equal to or later than the new snapshot, the job fails with the
         // last success time in the message. Example: a last success of 10:00:05 and a snapshot of
         // 10:00:05 compare equal and throw.
         if ( LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue )
         {
            var lastBackupTime = new DateTime( LastSuccessfulBackupForTimezoneCheck.Year,
                                               LastSuccessfulBackupForTimezoneCheck.Month,
                                               LastSuccessfulBackupForTimezoneCheck.Day,
                                               LastSuccessfulBackupForTimezoneCheck.Hour,
                                               LastSuccessfulBackupForTimezoneCheck.Minute,
                                               LastSuccessfulBackupForTimezoneCheck.Second );

            var snapshotTime = new DateTime( BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month,
                                             BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour,
                                             BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second );

            if ( lastBackupTime.CompareTo( snapshotTime ) >= 0 )
            {
               // Since we know we've backed up without failing some time after the snapshot was created before we started, then this means the clocks aren't in sync
               throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_015|^|" +
                                   LastSuccessfulBackupForTimezoneCheck.ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ) );
            }
         }

         // Create config file
         SaveConfig();

         // Get virtual disks
         Log(methodName, "Getting virtual disks...");
         // The true argument here and false in the CBT pre-check are passed straight to the
         // provider; this second list is the one that becomes the backup source files.
         IEnumerable<Vmdk> virtualDisksArray = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks( true );
         var virtualDisks = virtualDisksArray as IList<Vmdk> ??  virtualDisksArray.ToList();

         // A VM without disks fails here instead of storing only its configuration.
         if ( virtualDisksArray == null || !virtualDisks.Any() )
         {
            Log(methodName, "NO VIRTUAL DISKS TO BACKUP WERE FOUND");
            throw new Exception( "ALTERR_VMWAREBACKUPCONTROLLER_016" );
         }

         // Get backup source files
         BackupParameters.BackupSourceFiles = GetBackupSourceFiles( virtualDisks );

         // Log our backup parameters
         Log(methodName, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " +  BackupParameters.VersionTime.ToLongTimeString());
         Log(methodName, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
         Log(methodName, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);

         foreach ( BackupSourceFile backupSourceFile in BackupParameters.BackupSourceFiles )
         {
            Log(methodName, "BackupSourceFile: path: " + backupSourceFile.SourcePath);
            Log(methodName, "BackupSourceFile: platform path: " + backupSourceFile.PlatformPath);
         }
      }

      /// <summary>
      /// Fills diskCbtStatus with one entry per disk before the snapshot and performs at most one
      /// VM-wide CBT enable or re-enable. It also consumes a reset flag file left by an earlier
      /// postponed run. Any exception inside the try marks every disk UnexpectedlyDisabled and may
      /// add one warning, so the backup continues with full-disk reads instead of failing.
      /// </summary>
      private void HandlePreliminarlyCbtLogic()
      {
         string methodName = MethodBase.GetCurrentMethod().Name;
         Log( methodName, "Entered method" );

         IEnumerable<Vmdk> vmdks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks( false );

         Log( methodName, "Got list of disks" );

         var diskArray = vmdks as Vmdk[] ?? vmdks.ToArray();

         // Every disk needs a UUID because its status key is derived from it. This check sits
         // outside the try, so one missing UUID propagates and stops the backup.
         foreach ( var vmdk in diskArray )
         {
            Log( methodName, "VMDK: " + vmdk.Uuid );

            if ( String.IsNullOrEmpty( vmdk.Uuid ) )
               throw new Exception ("ALTERR_VMWAREBACKUPCONTROLLER_859");
         }

         // Detect CBT 128GB boundary bug - if previous backup did not exist, message should be suppressed since we can't be sure
         // EVERYTHING has been written to the repo. We still re-enable though in that case to ensure clean setup.
         bool resetNeeded = false;
         string resetFlagFile = Paths.Combine( VmBackupFolder, FileAndFolderNames.CbtResetFlag );
         // Uses the same MinValue marker as the clock check in PlatformSpecificPreBackupCalls.
         bool firstBackup = LastSuccessfulBackupForTimezoneCheck == DateTime.MinValue;

         try
         {
            resetCbtFlagFileFound = FileOp.Exists( resetFlagFile );
            Log( methodName, "Reenable required = " + resetCbtFlagFileFound.ToString() );

            // On the first backup, any pending flag file is deleted and ReenableCbt is called,
            // with true only when CBT and auto-enable are both on. resetNeeded is set, which also
            // blocks the per-disk re-enable and auto-enable further down.
            if ( firstBackup )
            {
               Log( methodName, "This is the first backup - reset CBT to prevent previous occurrences of 128GB boundary bug" );

               if ( resetCbtFlagFileFound )
               {
                  Log( methodName, "Deleting pending reset file" );
                  resetCbtFlagFileFound = false;
                  FileOp.SafeDelete( resetFlagFile, true );
               }

               resetNeeded = true;
               vmwareBackupProvider.ReenableCbt(
                   VirtualMachine.BackupSettings.CbtEnabled && VirtualMachine.BackupSettings.AutoEnableCbt);
               Log( methodName, "Done" );
            }

            // With CBT disabled by the user, no disk is queried at all; the keys use the VMDK
            // file-name form that HandleCbtLogic looks up by BackupFileName.
            if ( !VirtualMachine.BackupSettings.CbtEnabled )
            {
               Log( methodName, "CBT is disabled by user, marking all disks as disabled" );
               foreach ( Vmdk vmdk in diskArray )
               {
                  Log( methodName, "Processing " + vmdk.Uuid );
                  string filename = Path.GetFileName( BackupProvider.GetVmdkPath( (vmdk.Uuid) ) ) ?? "";

                  diskCbtStatus.Add( filename, BackupCbtStatus.UserDisabled );
               }
               return;
            }

            // A disk without CBT support becomes NotSupported and a disk with CBT enabled becomes
            // Available. A supported but disabled disk either triggers one VM-wide EnableCbt and
            // becomes Available, or becomes UnexpectedlyDisabled, with a warning unless this is
            // the first backup. Example: with auto-enable on, the first disabled disk gets
            // EnableCbt; a later disk that still reports CBT disabled finds resetNeeded already
            // set and is marked UnexpectedlyDisabled.
            foreach ( Vmdk vmdk in diskArray )
            {
               string filename = Path.GetFileName( BackupProvider.GetVmdkPath( vmdk.Uuid ) ) ?? "";
               Log( methodName,
                    "Checking VMDK with UUID: " + vmdk.Uuid + " (Key = " + vmdk.Key + ", PlatformPath = " + vmdk.Filename + ")" );
               if ( !vmwareBackupProvider.IsCbtSupported( vmdk.Uuid ) )
               {
                  Log( methodName, "CBT is not supported for this disk" );
                  diskCbtStatus.Add( filename, BackupCbtStatus.NotSupported );
               }
               else
               {
                  Log( methodName, "Cbt is supported for this disk" );
                  if ( vmwareBackupProvider.IsCbtEnabled( vmdk.Uuid ) )
                  {
                     Log( methodName, "Cbt is enabled for this disk" );
                     diskCbtStatus.Add( filename, BackupCbtStatus.Available );

                     // Perform reenable if required (only need to do once, not per disk)
                     if ( resetCbtFlagFileFound && !resetNeeded )
                     {
                        resetNeeded = true;
                        Log( methodName, "Attempting reenable for this VM" );
                        vmwareBackupProvider.ReenableCbt( true );
                        Log( methodName, "Reenable succeeded" );
                        FileOp.SafeDelete( resetFlagFile, true );
                     }
                  }
                  else
                  {
                     if ( !resetNeeded && VirtualMachine.BackupSettings.AutoEnableCbt )
                     {
                        resetNeeded = true;
                        Log( methodName, "Trying to enable CBT for VM" );
                        vmwareBackupProvider.EnableCbt();
                        Log( methodName, "Enable succeeded" );
                        diskCbtStatus.Add( filename, BackupCbtStatus.Available );
                     }
                     else
                     {
                        if ( !firstBackup )
                        {
                           AddCbtWarning( new Exception("ALTERR_VMWARECBT_800") );
                        }
                        diskCbtStatus.Add( filename, BackupCbtStatus.UnexpectedlyDisabled );
                     }
                  }
               }
            }
         }
         catch ( Exception ex )
         {
            // The partial status list is thrown away and rebuilt with every disk
            // UnexpectedlyDisabled, so HandleCbtLogic still finds an entry for each disk.
            Log( methodName, "Exception while handling preliminary CBT logic", ex );

            diskCbtStatus = new SortedList<string, BackupCbtStatus>();
            foreach ( Vmdk vmdk in diskArray )
            {
               string filename = Path.GetFileName( BackupProvider.GetVmdkPath( vmdk.Uuid ) ) ?? "";
               diskCbtStatus.Add( filename, BackupCbtStatus.UnexpectedlyDisabled );
            }

            // A failure whose message starts with the 805 code always gets its own warning. Other
            // failures warn only after the first backup: 801 when a reset or enable had already
            // been started, 802 otherwise.
            if ( ex.Message.StartsWith("ALTERR_VMWARECBT_805") )
            {
               AddCbtWarning( new Exception("ALTERR_VMWARECBT_805") );
            }
            else if ( !firstBackup )
            {
               if ( resetNeeded )
               {
                  AddCbtWarning( new Exception("ALTERR_VMWARECBT_801") );
               }
               else
               {
                  AddCbtWarning( new Exception("ALTERR_VMWARECBT_802") );
               }
            }
         }

         Log( methodName, "Exiting method" );
      }

      /// <summary>
      /// Adds at most one CBT warning per run, guarded by AddedCbtWarning; later calls are ignored
      /// even when their inner error differs. The error passed in becomes the inner exception of a
      /// generic CBT warning.
      /// </summary>
      private void AddCbtWarning( Exception innerEx )
      {
         if ( !AddedCbtWarning )
         {
            AddedCbtWarning = true;
            AddErrorMessage(
                ErrorMessageHandler.BuildFromException( DateTime.Now, new Exception("ALTERR_VMWARECBT_001", innerEx), Job.ID,
                                                        ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning ) );
            WarningIcon = true;
         }
      }

      /// <summary>
      /// Queries the changed ranges of one disk since changesetToUse, where "*" asks for all areas,
      /// and stores them in CbtChangeLists under the disk's SourceFilePath. Where possible it also
      /// reports the disk's active-area size. It returns false with outEx set when the range query
      /// fails. If only the extra active-area query fails, it still returns true, with
      /// activeAreasFailed set and a size of -1.
      /// </summary>
      private bool PopulateChangedBlocks( BackupFile backupFile, string changesetToUse, bool activeAreasSupported,
                                          out bool activeAreasFailed, out Exception outEx, out long activeAreasSize )
      {
         var methodName = MethodBase.GetCurrentMethod().Name;

         outEx = null;
         activeAreasFailed = false;
         // -1 means the size is unknown; callers apply only values of zero or more.
         activeAreasSize = -1;

         try
         {
            Log(methodName, "Populating changed blocks for: " + backupFile.BackupFileName +
                            " with changeset to use = " + changesetToUse + " (active areas" + (activeAreasSupported ? "" : " not") +
                            " supported)");

            // A second all-areas query is needed only when the main query used a real change id.
            // If it already used "*", its ranges are the active areas and are summed as they
            // arrive. Example: supported, with "*" and ranges of 1 MB and 2 MB, gives an
            // activeAreasSize of 3 MB from one query; without support the size stays -1.
            bool logActiveAreas = ( !string.IsNullOrEmpty( changesetToUse ) && changesetToUse != "*" ) && activeAreasSupported;
            
            if ( activeAreasSupported && !logActiveAreas )
            {
               // Set the size immediately since we won't calculate it later
               Log(methodName, "Calculating active area size immediately");
               activeAreasSize = 0;
            }

            Logger.StartRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Logging all CBT changes and active areas");
            try
            {
               int changes = 0;
               // Ranges are keyed by offset; SortedList.Add throws on a repeated offset, and the
               // outer catch then returns false.
               var ranges = new SortedList<long, long>();


               Log(methodName, "Logging changes since: + " + changesetToUse);
               // Start with detailed query so we can add range information for verification use
               foreach ( ChangedBlock cbt in
                  vmwareBackupProvider.GetChangedBlocks( backupFile.BackupFileName, changesetToUse, false ) )
               {
                  changes++;
                  Log(methodName, "Range: " + cbt.Offset + ", " + cbt.Length);

                  // Store range
                  ranges.Add( cbt.Offset, cbt.Length );

                  // Add to active area total if we're not calculating it later
                  if ( activeAreasSize >= 0 )
                     activeAreasSize += cbt.Length;
               }

               // GetSourceDescriptors later reads this list back by the same SourceFilePath for
               // disks whose decision uses ranges.
               CbtChangeLists.Add( backupFile.SourceFilePath, ranges );

               // With "*", an empty result means the disk holds no data; HandleCbtLogic then
               // records a size of 1 rather than 0.
               if ( changes == 0 && changesetToUse == "*" )
               {
                  Log(methodName, "No active areas - file is empty");
               }

               Log(methodName, "Completed adding " + changes + " changes");

               if ( logActiveAreas )
               {
                  Log(methodName, "Logging active areas and calculating active area size");
                  try
                  {
                     // Hit the API again for the active areas
                     activeAreasSize = 0;
                     foreach ( ChangedBlock cbt in
                        vmwareBackupProvider.GetChangedBlocks( backupFile.BackupFileName, "*", false ) )
                     {
                        Log(methodName, "Active range: " + cbt.Offset + ", " + cbt.Length);

                        activeAreasSize += cbt.Length;
                     }

                     Log(methodName, "Completed adding changes");
                  }
                  catch ( Exception ex )
                  {
                     // The changed ranges are already stored, so only the size is lost; the caller
                     // uses activeAreasFailed to record a CbtNoActiveAreas decision instead of
                     // Cbt.
                     activeAreasFailed = true;
                     activeAreasSize = -1;
                     Log(methodName, "CANNOT LOG ALL ACTIVE AREAS", ex);
                  }
               }
            }
            finally
            {
               Logger.EndRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Finished logging all CBT changes and active areas");
            }
            Log(methodName, "Returning");
            return true;
         }
         catch ( Exception ex )
         {
            Log(methodName, "Cannot get changed blocks for VMDK with UUID: " + backupFile.BackupFileName, ex);
            // Which wrapper code is used depends only on the auto-enable setting.
            if ( VirtualMachine.BackupSettings.AutoEnableCbt )
            {
               outEx = new Exception( "ALTERR_VMWARECBT_803", ex );
            }
            else
            {
               outEx = new Exception( "ALTERR_VMWARECBT_804", ex );
            }
            activeAreasSize = -1;
            return false;
         }
      }

      /// <summary>
      /// Reacts to changed-block data that cannot be used. When forced, or when auto-enable is on,
      /// no flag file was found this run and the job is not itself a follow-up, it writes the
      /// hidden reset flag file, attaches a local follow-up job and throws JobPostponedException,
      /// so it never returns on that path. A follow-up job therefore cannot postpone again unless
      /// forced. Otherwise every modified disk drops to a full-disk read, with a warning unless
      /// firstBackup is set.
      /// </summary>
      private void HandleGetChangedBlocksFailed( bool force, bool firstBackup, Exception innerEx )
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         Log(methodName, "Handling failure of get changed blocks. Force = " + force );
         string resetFlagFile = Paths.Combine( VmBackupFolder, FileAndFolderNames.CbtResetFlag );
         int counter = 0;

         Log(methodName, "Auto-enable CBT = " + VirtualMachine.BackupSettings.AutoEnableCbt );
         Log(methodName, "CBT reset flag file found = " + resetCbtFlagFileFound );
         Log(methodName, "Job is follow up = " + Job.IsFollowUpJob );

         // Is this allowed?
         if ( force || ( VirtualMachine.BackupSettings.AutoEnableCbt && !resetCbtFlagFileFound && !Job.IsFollowUpJob ) )
         {
            Log(methodName, "Creating CBT reset flag file" );

            // Creation is retried until the flag file exists, and the counter is checked after
            // each attempt. Passes one to four compare 0 to 3 against 3 and go on; the fifth pass
            // sees 4 and throws 005 after its attempt.
            while ( !FileOp.Exists( resetFlagFile ) )
            {
               Log(methodName, "Creating: " + resetFlagFile );
               var sfh = FileOp.Open( resetFlagFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite,
                                      FileOp.FileAttrib.Hidden );

               Thread.Sleep( 500 );
               FileOp.Close( sfh );

               if ( counter++ > 3 )
               {
                  throw new Exception("ALTERR_VMWARECBT_005" );
               }
            }

            Log(methodName, "Re-adding Job..." );

            // The follow-up copies the basic job details under a new id and is forced to run
            // locally; that run finds the flag file and resets CBT in HandlePreliminarlyCbtLogic.
            Job.FollowUpJob = Job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
            Job.FollowUpJob.JobType.Remote = false;
            throw new JobPostponedException(
                ErrorMessageHandler.BuildFromException( DateTime.Now, new Exception("ALTERR_VMWARECBT_100"), Job.ID,
                                                        ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning ) );
         }

         Log(methodName, "Updating backup decisions" );
         // All earlier decisions are cleared, so every modified disk, including ones already
         // decided, gets a whole-disk read: FullDisk when a full backup was already planned,
         // CbtFullDisk otherwise. The Unsuccessful status makes GetSourceDescriptors attach no
         // change list.
         backupTypeDecisions.Clear();
         foreach ( BackupFile backupFile in
            NewBackupHistoryEntry.Files.Where(
               file =>
               !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath ) )
         {
            backupFile.CbtStatus = BackupCbtStatus.Unsuccessful;
            backupTypeDecisions.Add( backupFile.BackupFileName,
                                     backupFile.FullBackupReason != FullBackupReason.NotFullBackup
                                        ? CbtDecision.FullDisk
                                        : CbtDecision.CbtFullDisk );
            Log(methodName, "Updated backup decision to " + backupTypeDecisions[backupFile.BackupFileName] );
         }

         if ( !firstBackup )
            AddCbtWarning( innerEx );
      }

      /// <summary>
      /// Finds the smallest boundary of 128 GiB (137,438,953,472 bytes) times a power of two that
      /// is not below the previous size, and reports whether the disk has grown past it. Example: a
      /// previous size of 200 GiB moves the boundary to 256 GiB, so 300 GiB returns true and 250
      /// GiB false. A previous size of 100 GiB keeps 128 GiB, so 130 GiB returns true; an unchanged
      /// or smaller disk returns false.
      /// </summary>
      private static bool CbtVmwareBugDetected(long diskCapacityInBytes, long previousDiskCapacityInBytes)
      {
          long boundary = 128L * 1024 * 1024 * 1024;

          while (boundary < previousDiskCapacityInBytes)
          {
              boundary <<= 1;
          }

          return previousDiskCapacityInBytes <= boundary && diskCapacityInBytes > boundary;
      }

      /// <summary>
      /// Decides how each modified non-config disk will be read and collects its change list, using
      /// the statuses from HandlePreliminarlyCbtLogic. Each disk must have a status entry and gets
      /// exactly one decision. A changed-block failure hands control to
      /// HandleGetChangedBlocksFailed, which either postpones the job by throwing or rewrites all
      /// decisions, and this method then returns without visiting the remaining disks.
      /// </summary>
      private void HandleCbtLogic()
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         Log(methodName, "Handling Cbt Logic" );

          // Operator override to disable the use of the queryChangedDiskAreas method
          bool overrideScanLegacyCbt = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtNoActive.dat"));

          // Operator override to force a CBT reset on all blocks
          bool overrideQactiveCbt = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtForceReset.dat"));

          // The first override file forces the branch without active disk areas, and the second
          // forces the reset branch for every disk that is not a full backup; both are read once
          // per run.
          Log(methodName, "Override files exising: ScanLegacy = " + overrideScanLegacyCbt + ", ScanQactive = " + overrideQactiveCbt);

         // Overwritten by each PopulateChangedBlocks call, so it always reflects the disk
         // currently being handled.
         bool activeAreaFallbackOccured = false;
         // Set when any disk's OriginalSize is replaced by its active-area size, which requires
         // recomputing the history total afterwards.
         bool dirty = false;

         foreach (var backupFile in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
         {
            // Abort is checked per disk, so a run over many disks can be cancelled between CBT
            // queries.
            CheckControllerAbort();

            Log(methodName, "Checking VMDK with key: " + backupFile.Key + " - Filename = " + backupFile.PlatformFilePath );
            Log(methodName, "Source Filepath: " + backupFile.SourceFilePath);
            Log(methodName, "BackupFileName: " + backupFile.BackupFileName);
            Log(methodName, "Previous changeID = " + backupFile.PreviousChangeId);

            // A missing entry means HandlePreliminarlyCbtLogic recorded no disk under this file
            // name, and the job fails here.
            if ( !diskCbtStatus.ContainsKey( backupFile.BackupFileName ) )
               throw new Exception("ALTERR_VMWARECBT_002" );


            Log(methodName, "Got CBT status as: " + diskCbtStatus[backupFile.BackupFileName] );

            if ( diskCbtStatus[backupFile.BackupFileName] == BackupCbtStatus.Available )
            {
               Log(methodName, "Cbt is available");

               Exception outEx;
               long activeAreasSize;

                // Test for the boundary crossing cbt bug
                if (backupFile.FullBackupReason != FullBackupReason.IsFullBackup && !Job.IsFollowUpJob)
                {
                    // Reached only for disks not flagged IsFullBackup in a job that is not a
                    // follow-up; it compares the current capacity with the previous version's file
                    // size.
                    Log(methodName, "Not first backup, checking for CBT 128GB boundary problem with sizes: " + backupFile.OriginalDiskCapacity + " / " + backupFile.PreviousVersionFileSize);

                    // Check whether or not to override the cbt issue check (to fix non-intitisal backup by forcing a reset)
                    bool overrideCheckCbtIssue = false;
                    // A failure to probe the fixed override file is ignored and counts as the file
                    // being absent.
                    try
                    {
                        overrideCheckCbtIssue = FileOp.Exists(@"C:\ProgramData\Lannoto\LannotoBackupProfile\Overrides\AHB-6391.dat");
                        Log(methodName, "Override File Search Result: " + FileOp.Exists(@"C:\ProgramData\Lannoto\LannotoBackupProfile\Overrides\AHB-6391.dat"));
                    }
                    catch (Exception iex)
                    { // Fail silently
                        Log(methodName, "Attempt to locate Override file failed. Ignore this error.", iex);
                    }


                    // Now go through the checking 
                    if (CbtVmwareBugDetected(backupFile.OriginalDiskCapacity, backupFile.PreviousVersionFileSize) | overrideCheckCbtIssue )
                    {
                        // A crossed boundary, or the override file, forces
                        // HandleGetChangedBlocksFailed, which always throws in forced mode, either
                        // to postpone the job or because the flag file could not be created.
                        Log(methodName, "Boundary crossed! Resetting CBT");
                        HandleGetChangedBlocksFailed(true, false, null);
                    }
                }


               // In the active-area branch, planned full backups (Full) and required resets
               // (_FullCbtReset) query all areas with "*". Otherwise the ranges since
               // PreviousChangeId are used, and the decision is Cbt, or CbtNoActiveAreas if the
               // extra active-area query failed. The reset test uses a non-short-circuit |, so
               // IsCbtResetRequired is called even when the override is set.
               if ( vmwareBackupProvider.IsActiveDiskAreasSupported( backupFile.BackupFileName ) && !overrideScanLegacyCbt )
               {
                  Log(methodName, "Active disk areas is available");

                  // If no changes were available from queryActiveDiskAreas, the file is empty.

                  if ( backupFile.FullBackupReason != FullBackupReason.NotFullBackup )
                  {
                     // Full backup required, so get all the blocks by passing *
                     Log(methodName, "Full backup with active areas");
                     backupTypeDecisions.Add( backupFile.BackupFileName, CbtDecision.Full );
                     Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] ); 
                     // firstBackup is passed as true here, so a failure on a planned full backup
                     // adds no CBT warning when it is not postponed.
                     if ( !PopulateChangedBlocks( backupFile, "*", true, out activeAreaFallbackOccured, out outEx, out activeAreasSize ))
                     {
                        HandleGetChangedBlocksFailed( false, true, outEx );
                        return;
                     }
                  }
                  else
                  {
                     Log(methodName, "Not full backup..." );
                     if ( vmwareBackupProvider.IsCbtResetRequired( backupFile.BackupFileName, backupFile.PreviousChangeId ) | overrideQactiveCbt )
                     {
                        Log(methodName, "CBT reset required" );
                        backupTypeDecisions.Add( backupFile.BackupFileName, CbtDecision._FullCbtReset );
                        Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
                        if ( !PopulateChangedBlocks( backupFile, "*", true, out activeAreaFallbackOccured, out outEx, out activeAreasSize ) )
                        {
                           HandleGetChangedBlocksFailed( false, false, outEx );
                           return;
                        }
                     }
                     else
                     {
                        Log(methodName, "CBT reset NOT required" );
                        if ( !PopulateChangedBlocks( backupFile, backupFile.PreviousChangeId, true, out activeAreaFallbackOccured,
                                                     out outEx, out activeAreasSize ) )
                        {
                           HandleGetChangedBlocksFailed( false, false, outEx );
                           return;
                        }
                        else
                        {
                           // Here the decision is added only after a successful query, and on
                           // failure HandleGetChangedBlocksFailed rebuilds the whole list.
                           backupTypeDecisions.Add( backupFile.BackupFileName, activeAreaFallbackOccured ? CbtDecision.CbtNoActiveAreas : CbtDecision.Cbt );
                           Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
                        }
                     }
                  }

                  // Update OriginalFileSize
                  Log(methodName, String.Format("Updating OriginalFileSize to {0,15} ({1,9}) {2}", activeAreasSize, StringUtilities.FormatBytesAsHumanReadable(activeAreasSize), backupFile.SourceFilePath));

                  // A known active-area size replaces OriginalSize with a floor of one byte;
                  // example: an empty disk whose size is 0 is recorded as 1.
                  if (activeAreasSize >= 0)
                  {
                      backupFile.OriginalSize = Math.Max(1, activeAreasSize);
                      dirty = true;
                  }
               }
               else
               {
                  // Without active-area support, planned full backups get FullDisk and reset cases
                  // get CbtFullDisk, and neither queries ranges. Only the incremental case queries
                  // ranges since PreviousChangeId, and it reports no active-area size.
                  Log(methodName, "Active disk areas not supported" );
                  if ( backupFile.FullBackupReason != FullBackupReason.NotFullBackup )
                  {
                     // Full backup required
                     // We will read in all sectors and remove empty blocks
                     Log(methodName, "Full backup without active areas" );
                     backupTypeDecisions.Add( backupFile.BackupFileName, CbtDecision.FullDisk );
                     Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
                  }
                  else
                  {
                     if ( vmwareBackupProvider.IsCbtResetRequired( backupFile.BackupFileName, backupFile.PreviousChangeId ) | overrideQactiveCbt )
                     {
                        Log(methodName, "CBT reset required" );
                        backupTypeDecisions.Add( backupFile.BackupFileName, CbtDecision.CbtFullDisk );
                        Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
                     }
                     else
                     {
                        Log(methodName, "CBT reset NOT required");
                        backupTypeDecisions.Add( backupFile.BackupFileName, CbtDecision.CbtNoActiveAreas );
                        Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
                        if ( !PopulateChangedBlocks( backupFile, backupFile.PreviousChangeId, false, out activeAreaFallbackOccured, out outEx,
                                                     out activeAreasSize ) )
                        {
                           HandleGetChangedBlocksFailed( false, false, outEx );
                           return;
                        }
                     }
                  }
               }
            }
            else
            {
               // CBT is not supported, so don't try to get changed blocks
               Log(methodName, "Cbt is not supported or not available");
               // Disks whose status is not Available never query ranges: FullDisk for a planned
               // full backup, CbtFullDisk otherwise.
               backupTypeDecisions.Add( backupFile.BackupFileName,
                                        backupFile.FullBackupReason != FullBackupReason.NotFullBackup
                                           ? CbtDecision.FullDisk
                                           : CbtDecision.CbtFullDisk );
               Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName] );
            }

            // The status is copied onto the history file, and GetSourceDescriptors reads it to
            // decide whether to attach a change list.
            backupFile.CbtStatus = diskCbtStatus[backupFile.BackupFileName];

            Log(methodName, "FINAL DECISION FOR DISK = " + backupTypeDecisions[backupFile.BackupFileName] );
         }

         // Since we might have changed originalfilesizes on the file level, we need to update the <original> field to reflect this to prevent mistakes during verification
         if (dirty)
         {
             // Recomputes the history entry's total from the per-file sizes, so verification sees
             // totals that match the adjusted file sizes.
             BackupProvider.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
             Log(methodName, String.Format("Re-calculated OriginalSize = {0,15} ({1,9}) in {2} changes", NewBackupHistoryEntry.OriginalSize, StringUtilities.FormatBytesAsHumanReadable(NewBackupHistoryEntry.OriginalSize), NewBackupHistoryEntry.Changes));

         }
      }

      /// <summary>
      /// Lazily yields one SourceDescriptor per modified non-config disk that is not listed in
      /// AdditionalExclusions. The caller materialises it once, so the decisions and change lists
      /// must be final before then. A change list is attached only for Available disks whose
      /// decision is neither FullDisk nor CbtFullDisk. The descriptor's last argument is true for
      /// Full and _FullCbtReset.
      /// </summary>
      private IEnumerable<SourceDescriptor> GetSourceDescriptors()
      {
         Func<BackupFile, bool> isFileModifiedAndNonConfig = file =>
            !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath;

         foreach ( BackupFile backupFile in NewBackupHistoryEntry.Files.Where( isFileModifiedAndNonConfig ) )
         {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting source descriptor for: " + backupFile.SourceFilePath );

            // Exclusions match when the pair's value equals SourceFilePath, ignoring case.
            if ( BackupParameters.AdditionalExclusions.Any(
               excludedFilePair => excludedFilePair.Value.Equals( backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase ) ) )
            {
               Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping additional exclude: " + backupFile.SourceFilePath);
               continue;
            }

            SortedList<long, long> changeList = null;

            if ( backupFile.CbtStatus == BackupCbtStatus.Available )
            {
               Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cbt status for disk is available.");
               Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup type decision: " + backupTypeDecisions[backupFile.BackupFileName] );
               if ( ( backupTypeDecisions[backupFile.BackupFileName] != CbtDecision.FullDisk )
                    && ( backupTypeDecisions[backupFile.BackupFileName] != CbtDecision.CbtFullDisk ) )
               {
                  changeList = CbtChangeLists[backupFile.SourceFilePath];
               }
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Building source descriptor..."  );

            // The lambda captures this per-iteration copy, so each descriptor's stream uses its
            // own disk's capacity.
            var backupFileForClosure = backupFile;

            // The disk stream is opened only when the transfer invokes this factory, not when the
            // descriptor is built. It is wrapped in a BlockSafeStream given 512 and the disk's
            // original capacity.
            Func<string, Stream> getBackupStream = backupFilename =>
               {
                  return new BlockSafeStream( vmwareBackupProvider.GetBackupStream( backupFilename, Job.HostOperatingSystem ), 512,
                                              backupFileForClosure.OriginalDiskCapacity, true, true);
               };

            var sourceDescriptor = new SourceDescriptor( backupFile, getBackupStream, changeList,
                                                         backupTypeDecisions[backupFile.BackupFileName] == CbtDecision.Full ||
                                                         backupTypeDecisions[backupFile.BackupFileName] == CbtDecision._FullCbtReset );
            yield return sourceDescriptor;
         }
      }
      /// <summary>
      /// Runs the transfer. It settles the CBT decisions, publishes progress, builds descriptors,
      /// checks free space, starts the dedup service and performs any realm rebuild. It then runs
      /// the dedup backup and writes the per-file sizes back into the history entry. The progress
      /// subscription, dedup service and keep-alive timer are torn down in finally; the temporary
      /// transfer folder is deleted only when everything before it succeeded.
      /// </summary>
      protected override void MainBackupOperations()
      {
          string methodName = MethodBase.GetCurrentMethod().Name;
          Log( methodName, "Main backup operations..." );

          Log( methodName, "Setting up total file sizes, first backups etc..." );


          // Do preliminary CBT setup
          HandleCbtLogic();

                   
          Logger.StartRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Listing Vmware files");
          try
          {
              foreach (var f in NewBackupHistoryEntry.Files)
              {
                  Log(methodName, "FILE: " + f.PlatformFilePath + ", Key = " + f.Key + ", UUID = " + f.SourceFilePath + (f.Excluded ? " (EXCLUDED)" : "") + (f.Modified ? "" : " (NOT MODIFIED)"));
              }
          }
          finally
          {
              Logger.EndRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Finished listing Vmware files");
          }


         // All() on an empty sequence is true, so a run with no modified disks reports
         // FIRST_BACKUP; otherwise every modified disk must be flagged IsFullBackup.
         bool firstBackup = NewBackupHistoryEntry.Files.Where( file =>
                                                               !file.Excluded && file.Modified &&
                                                               file.Key != FileAndFolderNames.ConfigPath ).All(
                                                                  backupFile =>
                                                                  backupFile.FullBackupReason == FullBackupReason.IsFullBackup );

         ProgressObject.CurrentSubOperationCode = firstBackup ? "FIRST_BACKUP" : "UPDATING_DATA";
         SetProgressObject( ProgressObject );
         Log(methodName, "Starting file backups...");

         // Resets per-file progress for each modified file and checks for an abort before the
         // transfer starts.
         foreach ( BackupFile backupFile in NewBackupHistoryEntry.Files.Where( file => !file.Excluded && file.Modified ) )
         {
               ProgressObject.Current = 0;
               ProgressObject.Total = 0;
               ProgressObject.ShowMarquee = true;
               ProgressObject.AllowAbort = false;
               ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
               ProgressObject.ShowingCurrentInBytes = false;
               SetProgressObject( ProgressObject );
            CheckControllerAbort();
         }
            
         Log(MethodBase.GetCurrentMethod().Name, "Set Progress Total as: " + ProgressObject.Total);

         ProgressObject.Current = 0;
         ProgressObject.ShowMarquee = true;
         ProgressObject.AllowAbort = false;
         SetProgressObject( ProgressObject );

         IPersistentTemporaryFolderProvider tempFolderProv = ProviderFactory.GetIPersistentTempFolderProvider( Logger,
                                                                                                               Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp );

         // Carries the location, realm, VersionTime, cluster and VM ids, the persistent temporary
         // folder and EncKey; the SessionFolder and RealmId used below come from it.
         var sessionDetails =
            new BackupDescriptor( this.BackupLocation, RealmId, BackupParameters.VersionTime, null, Job.ClusterId, 
                                  VirtualMachine.VirtualMachineSystemId, tempFolderProv.FolderPath, EncKey, Logger );


         // ToArray runs GetSourceDescriptors once, so the same descriptor objects are used for
         // tracing, the free-space check, the transfer and the statistics lookup by reference.
         SourceDescriptor[] sourceDescriptors = GetSourceDescriptors().ToArray();

         using ( Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Operation information" ) )
         {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), ConfigurationProvider);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), sessionDetails);
            foreach ( SourceDescriptor sourceDescriptor in sourceDescriptors )
               Logger.Trace(this, MethodBase.GetCurrentMethod(), sourceDescriptor);

         }

         // Free space is checked before the dedup service is started.
         CheckFreeSpace( sourceDescriptors );

         IDedupService dedupService = ProviderFactory.DedupProvider.CreateDedupService(this.DedupServiceDetails, VirtualMachine.BackupSettings.DedupEnabled,
                                                                                       Job.ID, Job.DedupServiceAuthenticationToken,
                                                                                       sessionDetails.RealmId, ConfigurationProvider, Logger );
         var backupOperation = new PrimaryBackup();
         backupOperation.Progress = ProgressObject;
         backupOperation.ProgressEvent += OnProgressEvent;
         // Created disabled and started only after the dedup service is running and any realm
         // rebuild is done.
         var timer = new System.Timers.Timer(10 * 60 * 1000) {Enabled = false};
         
         try
         {
            // Only an Idle state after Start is accepted; any other state aborts before data
            // moves, and finally still stops the service.
            dedupService.Start(sessionDetails.RealmId);
             if (dedupService.ServiceState != DedupServiceState.Idle)
                 throw new InvalidOperationException("DedupService is not functional"); 

             IDataVerificationProvider verificationProvider = ProviderFactory.GetDataVerificationProvider(dedupService, ConfigurationProvider, sessionDetails.SessionFolder, Logger);

             RealmRebuildLogicProvider.CheckAndPerformRealmRebuild(dedupService, ProgressObject, UpdateProgressObject, sessionDetails.Location, ConfigurationProvider, sessionDetails.SessionFolder, Resources.Strings.FileAndFolderNames.V7BasePath, RepositoryProvider.BackupPartitionType.Dedup, verificationProvider, Logger);

            ProgressObject.Current = 0;
            ProgressObject.Total = 0;

            // The progress total is the sum of change-range lengths where ranges exist, and the
            // full source size otherwise. Example: one disk with ranges of 4096 and 1024 bytes and
            // one 10 GB disk without ranges give 5120 bytes plus 10 GB.
            foreach (SourceDescriptor sourceDescriptor in sourceDescriptors)
            {
               if ( sourceDescriptor.ChangeRanges != null )
                  ProgressObject.Total += sourceDescriptor.ChangeRanges.Select( x => x.Value ).Sum();
               else
                  ProgressObject.Total += sourceDescriptor.SourceSize;
            }

             // BB1-7330 - not putting the backup into big category as we are not copying all files - we only do it when estimated is accurate
            ProgressObject.ShowMarquee = false;
            ProgressObject.AllowAbort = true;
            SetProgressObject( ProgressObject );

             // Every ten minutes (600,000 ms) the keep-alive handler sends a request to the host
             // and, when appropriate, to the guest, so sessions stay alive through a long
             // transfer.
             timer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
             timer.Start();

             BackupStatistics[] backupStats;
             using ( var controlEvents = new ControlEvents( this, sessionDetails.Logger ) )
             {
                 controlEvents.StateChange += DataTransferProgressEvent;

                 backupStats = backupOperation.BackupVm(dedupService, ConfigurationProvider, sessionDetails, sourceDescriptors,
                                                                       controlEvents, verificationProvider).ToArray();

                 foreach (SourceDescriptor source in sourceDescriptors)
                 {
                     BackupFile backupFile = source.BackupFile;
                     // First matches statistics by descriptor reference and throws if the transfer
                     // returned no entry for a descriptor.
                     BackupStatistics stats = backupStats.First(s => s.SourceDescriptor == source);
                     // For descriptors flagged FirstBackup that carry ranges, the delta is the sum
                     // of range lengths; otherwise it is the transfer's delta-block sum.
                     if (source.FirstBackup && source.ChangeRanges != null)
                         backupFile.DeltaSize = source.ChangeRanges.Sum(x => x.Value);
                     else
                         backupFile.DeltaSize = stats.DeltaBlocks.Sum;
                     backupFile.FinalSize = source.SourceSize;
                     backupFile.TransmittedSize = stats.WrittenToRawDataFile;
                     backupFile.UncompressedWrittenData = stats.UncompressedWrittenToRawDataFile;
                     backupFile.Updated = true;
                 }

                 controlEvents.StateChange -= DataTransferProgressEvent;
             }
            SetAffectedVMs(verificationProvider, sessionDetails.RealmId.ToString());
         }
         finally
         {
            backupOperation.ProgressEvent -= OnProgressEvent;
            dedupService.Stop();
            timer.Stop();
            timer.Dispose();
         }

         ProgressObject.AllowAbort = false;
         ProgressObject.ShowMarquee = true;
         SetProgressObject( ProgressObject );
         tempFolderProv.Delete();
      }


      /// <summary>
      /// Runs on a timer thread every ten minutes during the transfer. The host request always goes
      /// out. The guest helper is pinged only for Success and CrashConsistent, the two results
      /// whose helper is completed at release. Any exception, including a null
      /// guestOperationDetails, is logged and dropped.
      /// </summary>
      private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         try
         {
            vmwareBackupProvider.GetServerTime(); //using a harmless request to keep the session alive
            var result = guestOperationDetails.Result;
            if (result == OperationResult.Success || result == OperationResult.CrashConsistent)
            {
               if (guestHelperProvider != null)
               {
                  guestHelperProvider.KeepAlive();
                  Log(methodName, "Guest is responsive = " + guestHelperProvider.IsHelperResponsive());
               }
            }
         }
         catch (Exception x)
         {
            Log(methodName,"Keep alive failed", x);
         }
         return;
      }

      /// <summary>
      /// Forwards dedup progress into the controller's progress reporting.
      /// </summary>
      private void OnProgressEvent( object sender, DedupProgressEventArgs args )
      {
         SetProgressObject( args.Progress );
      }

      /// <summary>
      /// Ends the snapshot after the job, whatever its outcome. For Success and CrashConsistent,
      /// the guest helper is told whether the job succeeded, its log archive is saved and the
      /// VMware backup is released. The other listed outcomes only release on the VMware side, and
      /// any other or missing outcome does nothing. Problems become warnings and are never
      /// rethrown, so release failures cannot change the job result.
      /// </summary>
      protected override void PlatformSpecificReleaseOperations( BaseOperationResult returnResult )
      {
         var methodName = MethodBase.GetCurrentMethod().Name;
         try
         {
            Log(methodName, "Processing platform specific release operations");
            if ( guestOperationDetails != null )
            {
               Log(methodName, "Result = " + guestOperationDetails.Result );
               switch ( guestOperationDetails.Result )
               {
                  case OperationResult.CrashConsistent:
                  case OperationResult.Success:
                     // Release backup
                     if ( guestHelperProvider != null )
                     {
                        Log(methodName, "Calling backup complete with success = " + (returnResult.JobResult == BaseResult.Success));

                        Exception additionalInnerEx;
                        string logFilePath;
                        guestHelperProvider.BackupComplete( returnResult.JobResult == BaseResult.Success, out logFilePath,
                                                            out additionalInnerEx );

                        Log(methodName, "Completed with errors present = " + (additionalInnerEx != null));

                        Log(methodName,"Saving log files...");
                        SaveGuestLogFiles( logFilePath );

                        Log(methodName, "Calling Vmware provider release backup");
                        vmwareBackupProvider.ReleaseBackup( true );
                        Log(methodName, "Done");

                        // A guest completion error is built as Critical and then lowered to
                        // Warning; it also sets HasWarnings on the returned result.
                        if ( additionalInnerEx != null )
                        {
                           WarningIcon = true;
                           returnResult.HasWarnings = true;
                           Log(methodName, "ADDITIONAL EXCEPTION (Backup has already " + (returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release Vmware backup",
                               additionalInnerEx);

                           ErrorMessage msg = ErrorMessageHandler.BuildFromException( DateTime.Now, additionalInnerEx, Job.ID,
                                                                                      ErrorMessageOperationType.Backup,
                                                                                      ErrorMessageSeverity.Critical );
                           msg.Severity = ErrorMessageSeverity.Warning;
                           AddErrorMessage( msg );
                        }
                     }

                     break;

                  case OperationResult.UnsupportedOsButSuccess:
                  case OperationResult.Timeout:
                  case OperationResult.VmwareToolsNotRespondingCrashConsistent:
                  case OperationResult.VmwareToolsNotRespondingCrashConsistentLegacy:

                     // Release backup
                     Log(methodName, "Calling Vmware provider release backup");
                     vmwareBackupProvider.ReleaseBackup( true );
                     Log(methodName, "Done");

                     break;

                  default:
                        Log(methodName, "Nothing to do since guest operation details result requires no action.");
                  break;
               }
            }
         }
         catch ( Exception ex )
         {
            // returnResult is null-checked here so the log line itself cannot throw; in that case
            // it reads "succeeded".
            Log(methodName, "ADDITIONAL EXCEPTION (Backup has already " +  (returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") +"): Cannot release Vmware backup", ex);

            var msg = ErrorMessageHandler.BuildFromException( DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_003", ex), Job.ID,
                                                              ErrorMessageOperationType.Backup, ErrorMessageSeverity.Critical );
            msg.Severity = ErrorMessageSeverity.Warning;
            AddErrorMessage( msg );
         }
      }

      /// <summary>
      /// Adapter passed to the realm rebuild as its progress callback.
      /// </summary>
      private void UpdateProgressObject( BaseProgressObject prog ) { SetProgressObject( prog ); }
      #endregion

   }
}
