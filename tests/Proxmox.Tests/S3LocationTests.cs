using System;
using Amazon.Runtime;
using Amazon.S3;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Xunit;
using static Proxmox.Tests.CloudLocationJobs;

namespace Proxmox.Tests
{
    /// <summary>
    /// The cloud location jobs (CloudLocationJobs) on an S3 location (MinIO type, no region: s3rver on
    /// 127.0.0.1:9000, started by .ci/cloud-emulators, keys S3RVER/S3RVER; a new bucket per test).
    /// </summary>
    [Collection(nameof(AgentContainer))]
    public class S3LocationTests : IDisposable
    {
        private readonly AgentContainer agent;
        private readonly string bucket = "lannoto-" + Guid.NewGuid().ToString("N");
        private readonly AmazonS3Client s3 = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
            new AmazonS3Config { ServiceURL = "http://127.0.0.1:9000", ForcePathStyle = true });
        private readonly S3BackupLocation location;

        public S3LocationTests(AgentContainer agent)
        {
            this.agent = agent;
            s3.PutBucket(bucket);
            location = new S3BackupLocation
            {
                ID = "location-s3", BackupLocationPoolId = "pool-s3", S3Type = Lannoto.Store.Contracts.S3BackupLocationType.MinIO, Region = "", BucketName = bucket,
                Credential = new S3AccountCredential("", "S3RVER", "S3RVER")
            };
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void AVersionCopiedToTheS3LocationIsListedForRestore()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(agent, host, folder, location);

            Assert.NotEmpty(s3.ListObjectsV2(new Amazon.S3.Model.ListObjectsV2Request { BucketName = bucket }).S3Objects);
            Assert.Equal(copy.Version, Assert.Single(ListedVersions(agent, host, location)), TimeSpan.FromMilliseconds(1));
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void RetentionCleanupOverTheS3LocationKeepsTheVersionsThePolicyKeeps()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(agent, host, folder, location);

            RunRetentionCleanup(agent, copy, 30);

            Assert.Equal(copy.Version, Assert.Single(ListedVersions(agent, host, location)), TimeSpan.FromMilliseconds(1));
        }

        public void Dispose()
        {
            s3.Dispose();
        }
    }
}
