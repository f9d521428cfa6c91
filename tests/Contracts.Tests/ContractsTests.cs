using System;
using System.Data;
using System.IO;
using System.Linq;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Xunit;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;

namespace Contracts.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void SqliteContextCreatesATableAndReadsBackOnlyCommittedRows()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid() + ".db") };
            var provider = new SqliteProvider();
            var id = new FieldProperty { Name = "Id", FieldType = DataType.Integer, PrimaryKey = true, AutoIncrement = true, NotNull = true };
            var name = new FieldProperty { Name = "Name", FieldType = DataType.Text };

            using (var context = (SqliteDatabaseContext)provider.GetContext(details, readOnly: false))
            {
                context.CreateTable("Agents", new[] { id, name });
                context.ExecuteParameterizedNonQuery("INSERT INTO Agents (Name) VALUES (?)", "alice");
                context.Commit();
            }

            using (var context = (SqliteDatabaseContext)provider.GetContext(details, readOnly: false))
            {
                context.ExecuteParameterizedNonQuery("INSERT INTO Agents (Name) VALUES (?)", "bob");
            }

            using (var context = new SqliteDatabaseContext(details))
            {
                var rows = context.ExecuteQuery("SELECT Id, Name FROM Agents").Rows.Cast<DataRow>().ToList();
                var row = Assert.Single(rows);
                Assert.Equal("alice", provider.ParseDataRowMember<string>(row, "Name"));
                Assert.True(context.TableExists("Agents"));
            }
        }

        [Fact]
        public void PartitionEncodingRoundTripsAndOmitsDefaultBlockSizes()
        {
            var partition = new Partition { ClusterId = "c1", VmId = "v\"1" };
            partition.BlockSizes = new BlockSizeParameters { MinBlockSize = 131072, MeanBlockSize = 65536, MaxBlockSize = 262144 };
            Assert.Equal(partition.Encode(), Partition.Decode(partition.Encode()).Encode());

            partition.BlockSizes = BlockSizeParameters.DefaultSizes;
            Assert.Equal("{0:\"c1\",1:\"v\\\"1\"}", partition.Encode());
            Assert.Equal(BlockSizeParameters.DefaultSizes, BlockSizeParameters.Decode(BlockSizeParameters.DefaultSizes.ByteEncoding));
            Assert.Equal(BlockSizeParameters.DefaultSizes, BlockSizeParameters.Decode((string)null));
        }

        [Fact]
        public void PartitionValueEndingInABackslashDecodesBeforeTheNextComponent()
        {
            var partition = new Partition { ClusterId = "c1\\", VmId = "v1" };
            var decoded = Partition.Decode(partition.Encode());
            Assert.Equal("c1\\", decoded.ClusterId);
            Assert.Equal("v1", decoded.VmId);
        }

        [Fact]
        public void ClonedPoolAndServerLocationKeepRoleFlagsAndCredentialForm()
        {
            var pool = new BackupLocationPool { ID = "p1", IsPrimary = false, IsDefault = true, OffsiteServerId = "s1" };
            pool.BackupLocations.Add(new ServerBackupLocation
            {
                ServerAddress = "aos1",
                Credential = new UserAccountCredential("c1", "user", "hashed", HashType.Sha384Managed, 1000, false),
            });

            var copy = (BackupLocationPool)pool.Clone();

            Assert.False(copy.IsPrimary);
            Assert.True(copy.IsDefault);
            Assert.Equal("s1", copy.OffsiteServerId);
            var credential = ((ServerBackupLocation)Assert.Single(copy.BackupLocations)).Credential;
            Assert.Equal(HashType.Sha384Managed, credential.HashType);
            Assert.Equal(1000, credential.HashIterations);
            Assert.False(credential.PasswordIsClearText);
        }

        [Fact]
        public void ClonedPoolKeepsCloudAndS3LocationsWithTheirCredentialForm()
        {
            var pool = new BackupLocationPool { ID = "p1" };
            pool.BackupLocations.Add(new CloudBackupLocation { ID = "c", Credential = new UserAccountCredential("c1", "acct", "hashed", HashType.Sha384Managed, 1000, false) });
            pool.BackupLocations.Add(new S3BackupLocation { ID = "s", BucketName = "b", Credential = new S3AccountCredential("c2", "key", "secret", HashType.Sha384Managed, 1000, false) });

            var copy = (BackupLocationPool)pool.Clone();

            var cloud = Assert.IsType<CloudBackupLocation>(copy.BackupLocations[0]).Credential;
            Assert.Equal(HashType.Sha384Managed, cloud.HashType);
            Assert.Equal(1000, cloud.HashIterations);
            Assert.False(cloud.PasswordIsClearText);
            var s3 = Assert.IsType<S3BackupLocation>(copy.BackupLocations[1]);
            Assert.Equal("b", s3.BucketName);
            Assert.Equal(HashType.Sha384Managed, s3.Credential.HashType);
            Assert.Equal(1000, s3.Credential.HashIterations);
            Assert.False(s3.Credential.AccessKeyIsClearText);
        }

        [Fact]
        public void SubtypesTravelThroughTheirBaseContracts()
        {
            T RoundTrip<T>(T value)
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, value);
                    stream.Position = 0;
                    return (T)serializer.ReadObject(stream);
                }
            }

            var job = RoundTrip(new Job { ID = "j1", OperationRetrospective = new DedupRebuildRetrospective() });
            Assert.IsType<DedupRebuildRetrospective>(job.OperationRetrospective);
            Assert.IsType<S3LocationStatus>(RoundTrip<BackupLocationStatus>(new S3LocationStatus()));
            Assert.IsType<CloudLocationStatus>(RoundTrip<BackupLocationStatus>(new CloudLocationStatus()));
            Assert.Equal("a1", Assert.IsType<HeartbeatDatum>(RoundTrip<BaseTransmissionDatum>(new HeartbeatDatum { ClientId = "a1" })).ClientId);
        }

        [Fact]
        public void JobsKeyedBySortedListAreFoundAgain()
        {
            var job = new Job { ID = "b" };
            var errors = new SortedList<Job, int> { { new Job { ID = "a" }, 0 }, { job, 1 } };
            Assert.True(errors.ContainsKey(job));
            Assert.Equal(0, job.CompareTo(new Job { ID = "b" }));
        }

        [Fact]
        public void ClusterVmIdentifiersAreEqualToThemselvesAndSortByClusterThenVm()
        {
            var vm = new ClusterVmIdentifier { ClusterId = "c1", VirtualMachineSystemId = "vm2" };
            var sorted = new SortedSet<ClusterVmIdentifier> { vm, new ClusterVmIdentifier { ClusterId = "c1", VirtualMachineSystemId = "vm1" }, new ClusterVmIdentifier { ClusterId = "C1", VirtualMachineSystemId = "VM2" } };
            Assert.Equal(0, vm.CompareTo(vm));
            Assert.Equal(new[] { "c1-vm1", "c1-vm2" }, sorted.Select(s => s.ToString()));
        }

        [Fact]
        public void ClonedV6ServerLocationKeepsItsVersionPortsAndRealmFolder()
        {
            var location = new ServerBackupLocation { AosVersion = AosVersion.Version6, ControlPortV6 = 40001, DataPortV6 = 40002, ReplicationDataPort = 40003, RealmFolderPath = "realm" };

            var copy = (ServerBackupLocation)location.Clone();

            Assert.Equal(AosVersion.Version6, copy.AosVersion);
            Assert.Equal(40001, copy.ControlPort);
            Assert.Equal(40002, copy.DataPort);
            Assert.Equal(40003, copy.ReplicationDataPort.Value);
            Assert.Equal("realm", copy.RealmFolderPath);
        }

        [Fact]
        public void BlockWithoutChecksumDescribesItself()
        {
            var block = new Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.BlockBlack { RawDataFileId = 3, RawDataFileOffset = 4096 };

            Assert.Contains("Checksum: null", block.ToString());
        }
    }
}

namespace Contracts.Tests
{
    using Lannoto.Contracts.Mappers.ResetFlag;
    using Lannoto.Contracts.Mappers.VirtualMachine;
    using Lannoto.Vmb.SharedContracts.Data.Cdp;

    public class MapperTests
    {
        [Fact]
        public void CdpFrequencyMapsToMinutesWithAFallback()
        {
            Assert.Equal(240, CdpMaxFrequency.EveryFourHours.ToCdpFrequency());
            Assert.Equal(15, ((CdpMaxFrequency)99).ToCdpFrequency());
        }

        [Fact]
        public void ResetFlagReasonMapsByNameAcrossContracts()
        {
            var flag = new Lannoto.Contracts.Data.ConfigCache.ResetFlag { ResetRequiredReason = Lannoto.Store.Contracts.ResetBackupReason.BlockSizeMismatch };
            Assert.Equal(Lannoto.Contracts.Data.Reset.ResetBackupReason.BlockSizeMismatch, flag.ToResetFlag().ResetRequiredReason);

            flag.ResetRequiredReason = Lannoto.Store.Contracts.ResetBackupReason.DeleteRoot;
            Assert.Equal(Lannoto.Contracts.Data.Reset.ResetBackupReason.Unknown, flag.ToResetFlag().ResetRequiredReason);
        }
    }
}
