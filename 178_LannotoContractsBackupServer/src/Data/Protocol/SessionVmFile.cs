using Lannoto.Contracts.Data.BackupData;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.DataBehaviors;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// Wire names here mix styles, for example last-modified next to FileIndex, so each Name value
    /// must be kept exactly as written.
    /// </summary>
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "vm-file")]
    public class SessionVmFile : IIdentifiable
    {
        [DataMember(Name = "FileIndex")]
        public int FileIndex { get; set; }

        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "OriginalFilePath")]
        public string OriginalFilePath { get; set; }

        [DataMember(Name = "PlatformFilePath")]
        public string PlatformFilePath { get; set; }

        [DataMember(Name = "LocalBackupFilePath")]
        public string LocalBackupFilePath { get; set; }

        /// <summary>
        /// A key that uniquely identifies the backup file repository [or (un)compressed file] - which
        /// can be used to uniquely identify a set of replicas for nifty replication processes (like
        /// when byte replicating (whose bytes may need to go through additional processing (like
        /// (un)compression in the future) - this key is meant to uniquely identify one of these
        /// replicated 'files' - so that we don't have to resend files for each compatible destination
        /// (i.e. we can simply keep track of file processing status information (like compress, encrypt,
        /// send, etc. on a repository-by-repository basis.
        /// This can be used to reduce file processing significantly decreasing the time the backup
        /// takes to process the data from the client - since the data can be byte copied amongst
        /// replicas and don't need to be processed more than once for each basic set of treatment
        /// options - i.e. (compression, ecryption, etc.) - and the status information can be used
        /// to uniquely identify where a particular file (or one of its copies requires work or does
        /// not (to be done/keep track of/etc.)
        /// </summary>
        [DataMember(Name = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// This is a computed property without DataMember, so it is not serialized; it takes the
        /// last path segment of OriginalFilePath and is null when that path is null.
        /// </summary>
        public string FileNameWithoutTimestamp => Path.GetFileName(OriginalFilePath);

        [DataMember(Name = "DirectoryIdentifier")]
        public string DirectoryIdentifier { get; set; }

        /// <summary>
        /// What data processing should happen on the source file, and every subsequent copy of that
        /// file in remote/batch servers [whether creating (as virtual input operations) or creating
        /// (as processed writes)]
        /// </summary>
        [DataMember(Name = "backup-options")]
        public TreatmentType TreatmentOptions { get; set; }

        /// <summary>
        /// The treatment options that were used to create the previous version of the file - can be
        /// compared against the TreatmentOptions member to make sure data cannot be copied (or
        /// copied and modified in place, like to a duplicate of the last see, which could be a full
        /// seed or a delta that was created since the last seed) - or to just check if data should be
        /// copied (in which case the last version could be copied and then incomplete writes can be
        /// taken up a second time layer to either upgrade the largest segment of existing writes - if
        /// possible - or to simply get over the threshold for a full write - after which a copy
        /// becomes far more worthwhile (because it is already so close to being done)
        /// </summary>
        [DataMember(Name = "PreviousTreatmentOptions")]
        public TreatmentType PreviousTreatmentOptions { get; set; }

        /// <summary>
        /// LastModified is nullable and defaults to null through the constructor's optional
        /// argument.
        /// </summary>
        [DataMember(Name = "last-modified")]
        public DateTime? LastModified { get; set; }

        [DataMember(Name = "operationTimeStamp")]
        public DateTime OperationTimeStamp { get; set; }

        [DataMember(Name = "versiontimeStamp")]
        public DateTime VersionTimeStamp { get; set; }

        [DataMember(Name = "lastLocalFirst")]
        public DateTime? LastLocalFirst { get; set; }

        /// <summary>
        /// Status is set only from the constructor argument; there is no default state.
        /// </summary>
        [DataMember(Name = "status")]
        public SessionVmFileStatus Status { get; set; }

        /// <summary>
        /// TakeFullBackup defaults to false unless the caller passes true.
        /// </summary>
        [DataMember(Name = "takefullbackup")]
        public bool TakeFullBackup { get; set; }

        [DataMember(Name = "updated")]
        public bool RequiresUpdate { get; set; }

        [DataMember(Name = "FileIsOnCluster")]
        public bool FileIsOnCluster { get; set; }

        [DataMember(Name = "BackupCbtStatus")]
        public BackupCbtStatus BackupCbtStatus { get; set; }

        [DataMember(Name = "AutoRecoveryFile")]
        public bool AutoRecoveryFile { get; set; }

        /// <summary>
        /// If applicable, the size of the change delta computed for this file (this should by definition match the
        /// size of the .deltaset file that is the product of that delta (which is delivered back to the delta-like-aware
        /// server, which interprets the .deltaset#s) - or the client, if doing client-side replica merging (as there
        /// are a couple of alternative modes that aren't well supported that allow for either one of the two (i.e.
        /// either client or server) 
        /// </summary>
        [DataMember(Name = "deltasize")]
        public long DeltaSize { get; set; }

        /// <summary>
        /// DeltaSize, FinalSize, TransmittedSize and OriginalSize are separate byte counts, and
        /// only OriginalSize is filled by the constructor.
        /// </summary>
        [DataMember(Name = "finalsize")]
        public long FinalSize { get; set; }

        [DataMember(Name = "transmittedsize")]
        public long TransmittedSize { get; set; }

        [DataMember(Name = "originalsize")]
        public long OriginalSize { get; set; }

        /// <summary>
        /// ErrorNumber, ErrorMessage and ErrorDetails stay at 0 and null until an error is
        /// recorded.
        /// </summary>
        [DataMember(Name = "errornumber")]
        public int ErrorNumber { get; set; }

        [DataMember(Name = "errormessage")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "errordetails")]
        public ErrorMessage ErrorDetails { get; set; }

        /// <summary>
        /// FileIndex is reset to 0 and BackupCbtStatus to NotApplicable regardless of the other
        /// arguments.
        /// </summary>
        public SessionVmFile(string id, string originalFilePath, TreatmentType treatmentOptions, TreatmentType previousTreatmentOptions,
            long originalSize, DateTime operationTimeStamp, DateTime versionTimeStamp, SessionVmFileStatus status, 
            DateTime? lastModified = null, bool takeFullBackup = false)
        {
            ID = id;
            OriginalFilePath = originalFilePath;
            TreatmentOptions = treatmentOptions;
            PreviousTreatmentOptions = previousTreatmentOptions;
            OriginalSize = originalSize;
            LastModified = lastModified;
            OperationTimeStamp = operationTimeStamp;
            VersionTimeStamp = versionTimeStamp;
            Status = status;
            TakeFullBackup = takeFullBackup;
            FileIndex = 0;
            BackupCbtStatus = BackupCbtStatus.NotApplicable;
        }
    }
}
