using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Store.Contracts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The status of an S3 backup location (MinIO type, no region: the store at 127.0.0.1:9000, s3rver
    /// started by .ci/cloud-emulators with its bucket "lannoto" and keys S3RVER/S3RVER), as the
    /// engine's status check reaches it through a store session.
    /// </summary>
    public class S3LocationStatusTests : IClassFixture<EngineFixture>
    {
        private readonly EngineFixture engine;

        public S3LocationStatusTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void AnS3LocationOnS3rverIsConnectedAndAWrongKeyOrBucketIsNot()
        {
            var brief = new JObject { ["LocationType"] = 7, ["ServerType"] = 2, ["VolumeName"] = "lannoto", ["DeviceId"] = "", ["Username"] = "S3RVER", ["Password"] = "S3RVER", ["Priority"] = 1 };
            var status = engine.Data("backuplocations/GetBackupLocationStatus", new JObject { ["backupLocationBrief"] = brief, ["hostId"] = "" }.ToString());
            Assert.True((bool)status["ConnectionSuccess"]);
            Assert.Equal("http://127.0.0.1:9000", (string)status["EndpointUrl"]);

            // The statuses the page's brief does not name, from the provider the route calls.
            var environment = ((Lannoto.Services.Agent.Worker.ServiceImplementation.AgentService)WebServerConfiguration.container.Resolve<IAgentService>()).ProviderFactory.AgentEnvironmentProvider;
            BackupLocationAvailablityStatus Status(string accessKey, string bucket) => environment.GetLocationStatus(new S3BackupLocation
            {
                ID = "s3-status", S3Type = S3BackupLocationType.MinIO, Region = "", BucketName = bucket, Credential = new S3AccountCredential("", accessKey, "S3RVER")
            }).BackupLocationAvailablity;
            Assert.Equal(BackupLocationAvailablityStatus.IncorrectCredentials, Status("WRONGKEY", "lannoto"));
            Assert.Equal(BackupLocationAvailablityStatus.BucketNotFound, Status("S3RVER", "no-such-bucket"));
        }
    }
}
