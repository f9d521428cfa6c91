/*
 * Chooses the client class for a backup location from its S3Type: MinIO gets S3EmulatorClient, AWS
 * gets S3AWSClient, Wasabi gets S3WasabiClient and any other type gets the base S3Client. Each is
 * built with the factory's logger and configuration. Locations that are not S3BackupLocation are
 * rejected with ArgumentException. Release casts its argument to S3Client, so a client of any
 * other type makes it throw InvalidCastException.
 */
using System;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.S3.Contracts;
using IConfigurationProvider = Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3ClientFactory
    {
        private readonly ILogProvider defaultLogger;
        private readonly IConfigurationProvider configProvider;

        public S3ClientFactory(ILogProvider logger, IConfigurationProvider configProvider)
        {
            this.defaultLogger = logger;
            this.configProvider = configProvider;
        }

        public IS3Client GetS3Client(BackupLocation backupLocation)
        {
            if (backupLocation is S3BackupLocation s3Location)
            {
                switch (s3Location.S3Type)
                {
                    case S3BackupLocation.S3BackupLocationType._MinIO:
                        return new S3EmulatorClient(s3Location, this.configProvider, this.defaultLogger);
                    case S3BackupLocation.S3BackupLocationType.AWS:
                        return new S3AWSClient(s3Location, this.configProvider, this.defaultLogger);
                    case S3BackupLocation.S3BackupLocationType.Wasabi:
                        return new S3WasabiClient(s3Location, this.configProvider, this.defaultLogger);
                    default:
                        return new S3Client(s3Location, this.configProvider, this.defaultLogger);
                }
            }

            throw new ArgumentException("BackupLocation must be of type S3BackupLocation");
        }

        public void Release(IS3Client client)
        {
            ((S3Client)client).Release();
        }
    }
}
