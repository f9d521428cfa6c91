using System;
using Azure.Storage.Blobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Xunit;
using static Proxmox.Tests.CloudLocationJobs;

namespace Proxmox.Tests
{
    /// <summary>
    /// The cloud location jobs (CloudLocationJobs) on an Azure blob location on azurite
    /// (.ci/cloud-emulators, its development account; a new container per test).
    /// </summary>
    [Collection(nameof(AgentContainer))]
    public class AzureLocationTests : IDisposable
    {
        private const string ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

        private readonly AgentContainer agent;
        private readonly BlobContainerClient container = new BlobContainerClient(ConnectionString, "pve-copy-" + Guid.NewGuid().ToString("N"));
        private readonly CloudBackupLocation location;

        public AzureLocationTests(AgentContainer agent)
        {
            this.agent = agent;
            container.Create();
            location = new CloudBackupLocation
            {
                ID = "location-azure", BackupLocationPoolId = "pool-azure", CloudType = CloudBackupLocation.CloudBackupLocationType.Azure,
                ContainerName = container.Name, Credential = new UserAccountCredential("credential-azure", "devstoreaccount1", ConnectionString)
            };
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void VersionIsCopiedToTheAzureLocationAndListedFromIt()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(agent, host, folder, location);

            Assert.NotEmpty(container.GetBlobs());
            Assert.Equal(copy.Version, Assert.Single(ListedVersions(agent, host, location)), TimeSpan.FromMilliseconds(1));
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void RetentionCleanupOverTheAzureLocationKeepsTheVersionThePolicyKeeps()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(agent, host, folder, location);

            RunRetentionCleanup(agent, copy, 14);

            Assert.Equal(copy.Version, Assert.Single(ListedVersions(agent, host, location)), TimeSpan.FromMilliseconds(1));
        }

        public void Dispose()
        {
            container.Delete();
        }
    }
}
