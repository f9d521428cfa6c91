using System;
using System.IO;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.JsonWebToken;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Providers.StorageHistory;
using Xunit;

namespace PhysicalBackup.Tests
{
    public class PhysicalBackupTests
    {
        [Fact]
        public void WebTokenDecodesOnlyWhenItsSignatureIsIntact()
        {
            var tokens = new TokenProvider(new CryptographyProvider(), "enc-key", "sign-key");
            string token = tokens.EncodeJsonWebToken("user1", out var payload);

            Assert.Equal("user1", tokens.DecodeJsonWebToken(token).Item2.Subject);

            string tampered = token.Substring(0, token.LastIndexOf('.') + 1) + "AAAA" + token.Substring(token.LastIndexOf('.') + 5);
            Assert.Equal("INTERR_TOKENPROVIDER_002", Assert.ThrowsAny<Exception>(() => tokens.DecodeJsonWebToken(tampered)).Message);
            Assert.ThrowsAny<Exception>(() => tokens.DecodeJsonWebToken(string.Join(".", token.Split('.').Take(2))));
        }

        [Fact]
        public void StorageHistoryKeepsOneIdPerLocation()
        {
            var history = new StorageHistoryProvider { DatabasePath = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid() + ".db") };
            history.InsertStorageEntry(DateTime.UtcNow, @"C:\b", BackupLocationTypeBrief.Local, 10, 20);
            Guid id = history.GetBackupLocationId(@"C:\b", BackupLocationTypeBrief.Local);
            history.InsertStorageEntry(DateTime.UtcNow, @"C:\b", BackupLocationTypeBrief.Local, 11, 21);

            Assert.Equal(id, history.GetBackupLocationId(@"C:\b", BackupLocationTypeBrief.Local));
            Assert.NotEmpty(history.GetLatestStorageEntries());
        }
    }
}

namespace PhysicalBackup.Tests
{
    using System.Collections.Generic;
    using Lannoto.PhysicalBackup.Contracts.Data;
    using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using WelleRix.Contracts.Dto.Enums.Common;

    public class CmcMapperTests
    {
        [Fact]
        public void ResultsAndErrorOperationsMapToThePortalsValues()
        {
            Assert.Equal(OperationResult.Success, ResultType.SuccessWithWarnings.ToOperationResult());
            Assert.Equal(OperationResult.Failed, ResultType.Failed.ToOperationResult());

            var operations = new List<ErrorMessageOperationType> { ErrorMessageOperationType.BackupError, ErrorMessageOperationType.OffsiteCopyError };
            Assert.Equal(JobOperationTypes.Backup | JobOperationTypes.OffsiteCopy, operations.ToJobOperationType());
            Assert.Equal(JobOperationTypes.All, ((List<ErrorMessageOperationType>)null).ToJobOperationType());
        }

        [Fact]
        public void ACloudDiskRestoreKeepsItsDisksAndTargetLocation()
        {
            var details = new WelleRix.Contracts.Dto.PhysicalServerSdk.PhysicalServerRestoreDetails
            {
                BackupVersion = new WelleRix.Contracts.Dto.PhysicalServerSdk.PhysicalServerBackupVersion { RealmId = Guid.NewGuid().ToString(), Version = DateTime.UtcNow },
                PhysicalServerRestoreType = PhysicalServerRestoreType.VHD,
                TargetBackupLocation = new WelleRix.Contracts.Dto.PhysicalServerSdk.PhysicalServerBackupLocation { BackupLocationType = BackupLocationType.Local, Path = @"D:\restore" },
                RestorableDisks = new List<WelleRix.Contracts.Dto.PhysicalServerSdk.PhysicalServerRestorableDisk> { new WelleRix.Contracts.Dto.PhysicalServerSdk.PhysicalServerRestorableDisk { VolumeName = "C:" } }
            };

            RestoreDetails restore = details.ToRestoreDetails();
            Assert.Equal("C:", Assert.Single(restore.RestoreDrives.RestoreDrives));
            Assert.Equal(@"D:\restore", restore.RestoreDrives.Location.Path);
        }
    }
}

namespace PhysicalBackup.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Lannoto.PhysicalBackup.Contracts.Data;
    using Lannoto.PhysicalBackup.Providers.ResultStore;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

    public class ResultStoreTests
    {
        [Fact]
        public void BackupResultsAreStoredAndOnlyUnderTheBackupOperation()
        {
            var store = new ResultStoreProvider { DatabasePath = Path.Combine(Path.GetTempPath(), "pb-results-" + Guid.NewGuid() + ".db") };
            store.Open();
            var jobId = Guid.NewGuid();
            var version = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            store.AddResultEntry(new BackupResultEntry { JobId = jobId, Result = ResultType.Success, OperationTimeStamp = version, VersionTimestamp = version }, false, JobOperationTypes.Backup, new LocationDetails());

            var latest = store.GetLatestResultEntries(10, JobOperationTypes.Backup);
            Assert.Equal(jobId, Assert.Single(latest).JobId);
            Assert.Equal("Invalid operation type.", Assert.ThrowsAny<Exception>(() => store.AddResultEntry(new BackupResultEntry(), false, JobOperationTypes.Restore, new LocationDetails())).Message);
        }
    }
}

namespace PhysicalBackup.Tests
{
    using System;
    using Lannoto.PhysicalBackup.Mappers;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using Xunit;

    public class ReportingMapperTests
    {
        [Fact]
        public void ARestoreErrorIsListedOnce()
        {
            var brief = new RestoreResultEntry { JobId = Guid.NewGuid(), Result = ResultType.Failed, DbErrorText = "Restore target is full" }.ToOperationResultBrief();

            Assert.Equal("Restore target is full", Assert.Single(brief.ErrorDetails).Title);
        }
    }
}
