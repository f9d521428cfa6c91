using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Ground.Providers;
using Lannoto.Store.Ground.Providers.OptionSupport;
using S3ServiceUrlHelper = Lannoto.Vmb.SharedContracts.Data.Config.S3ServiceUrlHelper;
using Xunit;

namespace Store.Tests
{
    public class GroundProvidersTests
    {
        [Fact]
        public void S3KindAndConcurrencyFollowTheServiceUrl()
        {
            Assert.Equal(S3BackupLocationType.Wasabi, S3ServiceUrlHelper.GetS3Type("https://s3.eu-central-1.wasabisys.com"));
            Assert.Equal(S3BackupLocationType.MinIO, S3ServiceUrlHelper.GetS3Type("http://10.0.0.5:9000"));

            var location = new S3BackupLocation(BackupLocationType.S3) { ServiceURL = "https://s3.eu-west-1.amazonaws.com" };
            Assert.Equal(16, new ConcurrencyConfigResolverOptions().Resolve(SessionType.Backup, location).DegreeOfParallelism);
        }

        [Fact]
        public void ALocalS3LocationWithARegionGetsTheLocalEndpoint()
        {
            var location = new Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation { S3Type = S3BackupLocationType.MinIO, Region = "local" };

            Assert.Equal("http://127.0.0.1:9000", S3ServiceUrlHelper.Build(location));
        }

        [Fact]
        public void ConfigurationKeepsAtLeastTwoTimestampedFilesAndFillsDefaults()
        {
            Assert.Throws<ArgumentException>(() => new ConfigurationProvider { MaxNumberOfTimestampedFilesToKeep = 1 }.Resolve());

            var configuration = new ConfigurationProvider { MaxNumberOfTimestampedFilesToKeep = 2 };
            configuration.Resolve();
            Assert.Equal(ConfigurationProvider.DefaultDegreeOfParallelism, configuration.DegreeOfParallelism);
            Assert.Equal(ConfigurationProvider.DefaultBufferDegreeOfParallelism, configuration.BufferDegreeOfParallelism);
        }
    }
}
