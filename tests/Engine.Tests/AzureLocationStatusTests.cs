using System;
using System.Linq;
using Azure.Storage.Blobs;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The status of an Azure blob backup location (LocationType Cloud, container in VolumeName,
    /// connection string in Password) in a secondary pool, on azurite's blob service on loopback
    /// (.ci/cloud-emulators starts it with its development account).
    /// </summary>
    public class AzureLocationStatusTests : IClassFixture<EngineFixture>
    {
        public const string ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

        private readonly EngineFixture engine;

        public AzureLocationStatusTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void AzureLocationIsConnectedAndAMissingContainerIsNamedSo()
        {
            var container = new BlobContainerClient(ConnectionString, "engine-tests-" + Guid.NewGuid().ToString("N"));
            container.Create();
            var location = new JObject { ["LocationType"] = 5, ["CloudType"] = 1, ["VolumeName"] = container.Name, ["Password"] = ConnectionString, ["Priority"] = 1 };
            string poolId = (string)engine.Data("backuplocationpools/CreateBackupLocationPool",
                new JObject { ["PoolLabel"] = "engine-tests azure", ["IsPrimary"] = false, ["BackupLocations"] = new JArray(location), ["VirtualMachines"] = new JArray() }.ToString()).First()["Id"];
            try
            {
                Assert.True((bool)engine.Data("backuplocations/CheckBackupLocationStatus/" + poolId)["ConnectionSuccess"]);

                location["VolumeName"] = "missing-" + Guid.NewGuid().ToString("N");
                Assert.False((bool)engine.Data("backuplocations/GetBackupLocationStatus", new JObject { ["backupLocationBrief"] = location, ["hostId"] = "" }.ToString())["ConnectionSuccess"]);
                var agentService = WebServerConfiguration.container.Resolve<IAgentService>();
                agentService.GetBackupLocationStatus(null, Lannoto.Services.Agent.Worker.Mappers.BackupLocationMapper.MapBackupLocation(location.ToObject<Lannoto.Contracts.Dto.BackupLocationBrief>()), out BackupLocationStatus status);
                Assert.Equal(BackupLocationAvailablityStatus.IncorrectContainerName, status.BackupLocationAvailablity);
            }
            finally
            {
                engine.Data("backuplocationpools/DeletePoolById/" + poolId);
                container.Delete();
            }
        }
    }
}
