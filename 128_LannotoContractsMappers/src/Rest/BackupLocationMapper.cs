/*
 * Converts backup locations between the hypervisor config model and the REST DTO, in both
 * directions. The first Map flattens a typed config subclass into one DTO and uses LocationType to
 * choose which DTO fields to fill. The second Map parses the DTO's LocationType string back into
 * the enum, builds the matching config subclass, and attaches credentials only when the DTO is the
 * credential-bearing subtype. For local locations the reverse path queries the machine's drives,
 * so its result depends on the host it runs on. Location types that no switch handles produce a
 * DTO with only the common fields, or null on the reverse path.
 */
namespace Lannoto.Contracts.Mappers.Rest
{
    using System;
    using WelleRix.Contracts.Dto;
    using AczHypervisor = Lannoto.Vmb.SharedContracts.Data.Config;
    using DatabaseMapping = Lannoto.Contracts.Data.Config.DatabaseMappings;
    using Dto = Lannoto.Contracts.Dto;

    public static class BackupLocationMapper
    {
        /// <summary>
        /// isPrimary is inverted into IsOffsiteBackupLocation. Each case casts to the subclass
        /// named by LocationType, so that property must match the object's runtime type, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public static Dto.Rest.BackupLocation Map(AczHypervisor.BackupLocation backupLocation, bool isPrimary)
        {
            var backupLocationRest = new Dto.Rest.BackupLocation()
            {
                BackupLocationId = backupLocation.ID,
            };

            // Stored as the enum member name. The reverse Map parses this text back with
            // Enum.Parse.
            backupLocationRest.LocationType = backupLocation.LocationType.ToString();
            backupLocationRest.Priority = backupLocation.Priority;
            backupLocationRest.IsOffsiteBackupLocation = !isPrimary;

            switch (backupLocation.LocationType)
            {
                case AczHypervisor.LocationType.Local:
                    var localBackupLocation = (AczHypervisor.LocalBackupLocation)backupLocation;
                    // The reverse Map splits LocationPath at the first ':' to recover the drive
                    // and directory, so this text must keep a drive-letter form to round-trip.
                    backupLocationRest.LocationPath = localBackupLocation.ToString();
                    backupLocationRest.Size = localBackupLocation.Size;
                    backupLocationRest.VolumeSerialNumber = localBackupLocation.VolumeSerialNumber;
                    // When no host is connected, ConnectedToHostName is left at its default.
                    if (localBackupLocation.ConnectedToHost != null)
                        backupLocationRest.ConnectedToHostName = localBackupLocation.ConnectedToHost.HostName;
                    break;

                case AczHypervisor.LocationType.Network:
                    var networkBackupLocation = (AczHypervisor.NetworkBackupLocation)backupLocation;
                    backupLocationRest.LocationPath = networkBackupLocation.UncPath;
                    break;

                case AczHypervisor.LocationType.Server:
                    var lannotoOffsiteBackupLocation = (AczHypervisor.ServerBackupLocation)backupLocation;
                    // The address is written both to LocationPath and to the dedicated field. The
                    // reverse Map reads only LocationPath.
                    backupLocationRest.LocationPath = lannotoOffsiteBackupLocation.ServerAddress;
                    backupLocationRest.LannotoOffsiteServerAddress = lannotoOffsiteBackupLocation.ServerAddress;
                    backupLocationRest.LannotoOffsiteServerControlPort = lannotoOffsiteBackupLocation.ControlPort;
                    backupLocationRest.LannotoOffsiteServerDataPort = lannotoOffsiteBackupLocation.DataPort;
                    break;

                case AczHypervisor.LocationType.S3:
                    var s3BackupLocation = (AczHypervisor.S3BackupLocation)backupLocation;
                    backupLocationRest.S3BackupLocationType = s3BackupLocation.S3Type;
                    backupLocationRest.S3Region = s3BackupLocation.Region;
                    backupLocationRest.S3BucketName = s3BackupLocation.BucketName;
                    break;

                case AczHypervisor.LocationType.Cloud:
                    var cloudBackupLocation = (AczHypervisor.CloudBackupLocation)backupLocation;
                    backupLocationRest.CloudType = cloudBackupLocation.CloudType;
                    backupLocationRest.ContainerName = cloudBackupLocation.ContainerName;
                    break;
            }

            return backupLocationRest;
        }

        /// <summary>
        /// Enum.Parse ignores case. It throws ArgumentException for an unknown name and
        /// ArgumentNullException when LocationType is null.
        /// </summary>
        public static AczHypervisor.BackupLocation Map(Dto.Rest.BackupLocation backupLocation)
        {
            var locationType = (AczHypervisor.LocationType)Enum.Parse(typeof(AczHypervisor.LocationType), backupLocation.LocationType, ignoreCase: true);
            AczHypervisor.BackupLocation backupLocationResult = null;

            switch (locationType)
            {
                case AczHypervisor.LocationType.Local:
                    // Example: "D:\Backups" splits into "D" and "\Backups", which gives driveId
                    // "D:", pathTemp "\Backups" and path "Backups". Text after a second colon is
                    // dropped. A path with no colon throws IndexOutOfRangeException. "D:" alone
                    // leaves pathTemp empty, and Substring(1, -1) then throws
                    // ArgumentOutOfRangeException.
                    string driveId = backupLocation.LocationPath.Split(':')[0] + ":";
                    string pathTemp = backupLocation.LocationPath.Split(':')[1];
                    string path = pathTemp.Substring(1, pathTemp.Length - 1);

                    // reassigning VolumeSerialNumber to ensure it is correct
                    var drive = Base.Drives.LocalDrives.GetSingleDrive(driveId, false);
                    // This writes into the caller's DTO, so the incoming object is modified as
                    // well as read. The drive's serial takes precedence over any value the client
                    // sent.
                    backupLocation.VolumeSerialNumber = drive.VolumeSerialNumber;

                    backupLocationResult = new AczHypervisor.LocalBackupLocation()
                    {
                        ID = backupLocation.BackupLocationId,
                        Description = backupLocation.LocationPath,
                        Size = backupLocation.Size,
                        VolumeSerialNumber = backupLocation.VolumeSerialNumber,
                        FileSystem = backupLocation.FileSystem,
                        DeviceId = driveId,
                        Name = "Drive " + driveId,
                        Directory = path,
                        VolumeName = string.Empty,
                        SharedAsCredentials = new AczHypervisor.NetworkCredential(), // Default non existent credentials
                    };

                    // The empty default credential is replaced only for the credentials subtype.
                    // The id is empty, and the domain is passed through.
                    if (backupLocation is Dto.Rest.BackupLocationWithCredentails)
                        ((AczHypervisor.LocalBackupLocation)backupLocationResult).SharedAsCredentials = (new AczHypervisor.NetworkCredential(
                            string.Empty,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialUsername,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialPassword,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialDomain));

                    break;

                case AczHypervisor.LocationType.Network:
                    backupLocationResult = new AczHypervisor.NetworkBackupLocation()
                    {
                        ID = backupLocation.BackupLocationId,
                        UncPath = backupLocation.LocationPath,
                        Description = backupLocation.LocationPath,
                    };

                    if (backupLocation is Dto.Rest.BackupLocationWithCredentails)
                        ((AczHypervisor.NetworkBackupLocation)backupLocationResult).Credential = (new AczHypervisor.NetworkCredential(
                            string.Empty,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialUsername,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialPassword,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialDomain));

                    break;

                case AczHypervisor.LocationType.Server:
                    backupLocationResult = new AczHypervisor.ServerBackupLocation()
                    {
                        ID = backupLocation.BackupLocationId,
                        ServerAddress = backupLocation.LocationPath,
                        ServerType = AczHypervisor.ServerBackupLocationType.Aos,
                    };

                    // A port is copied only when it is positive. Zero or a negative value leaves
                    // whatever ServerBackupLocation sets by default.
                    if (backupLocation.LannotoOffsiteServerControlPort > 0)
                        ((AczHypervisor.ServerBackupLocation)backupLocationResult).ControlPort = backupLocation.LannotoOffsiteServerControlPort;

                    if (backupLocation.LannotoOffsiteServerDataPort > 0)
                        ((AczHypervisor.ServerBackupLocation)backupLocationResult).DataPort = backupLocation.LannotoOffsiteServerDataPort;

                    // This must run after the port assignments so that Description shows the
                    // effective control port. For example, LocationPath "srv01" with ControlPort
                    // 9000 gives "srv01:9000".
                    backupLocationResult.Description = string.Format("{0}:{1}", backupLocation.LocationPath, ((AczHypervisor.ServerBackupLocation)backupLocationResult).ControlPort);

                    // The server uses UserAccountCredential, which takes no domain, so
                    // CredentialDomain is ignored here.
                    if (backupLocation is Dto.Rest.BackupLocationWithCredentails)
                        ((AczHypervisor.ServerBackupLocation)backupLocationResult).Credential = (new AczHypervisor.UserAccountCredential(
                            string.Empty,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialUsername,
                            ((Dto.Rest.BackupLocationWithCredentails)backupLocation).CredentialPassword));

                            break;

                case AczHypervisor.LocationType.S3:
                    backupLocationResult =
                        new AczHypervisor.S3BackupLocation()
                        {
                            ID = backupLocation.BackupLocationId,
                            S3Type = backupLocation.S3BackupLocationType,
                            BucketName = backupLocation.S3BucketName,
                            Region = backupLocation.S3Region
                        };

                    // The generic DTO credential fields are reused: CredentialUsername becomes the
                    // access key and CredentialPassword becomes the secret access key.
                    var bl = backupLocation as Dto.Rest.BackupLocationWithCredentails;
                    if (bl != null)
                        ((AczHypervisor.S3BackupLocation)backupLocationResult).Credential = new AczHypervisor.S3AccountCredential(
                            id: string.Empty,
                            accessKey: bl.CredentialUsername,
                            secretAccessKey: bl.CredentialPassword);

                    break;

                case AczHypervisor.LocationType.Cloud:
                    // The cloud type and the container name sent back by the other mapper are
                    // both copied.
                    backupLocationResult = new AczHypervisor.CloudBackupLocation()
                    {
                        ID = backupLocation.BackupLocationId,
                        CloudType = backupLocation.CloudType,
                        ContainerName = backupLocation.ContainerName,
                    };

                    // As with the server case, only username and password are carried.
                    // CredentialDomain is not used.
                    var reb = backupLocation as Dto.Rest.BackupLocationWithCredentails;
                    if (reb != null)
                        ((AczHypervisor.CloudBackupLocation)backupLocationResult).Credential = new AczHypervisor.UserAccountCredential(
                            id: string.Empty,
                            username: reb.CredentialUsername,
                            password: reb.CredentialPassword);

                    break;
            }

            // This is null when the parsed enum value has no case above.
            return backupLocationResult;
        }
    }
}
