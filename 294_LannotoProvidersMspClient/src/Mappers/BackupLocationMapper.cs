/*
 * Converts backup location pools and locations between the stored configuration types
 * (BackupLocationPool and the BackupLocation subclasses) and the API brief DTOs, in both
 * directions. Outbound, MapBackupPool hands each location to MapBackupLocation, which picks a
 * per-type builder from LocationType; these builders leave passwords out of the brief, and the
 * cloud builder derives a user name from the stored connection string. Inbound,
 * MapBackupLocationPool sends each brief through the other MapBackupLocation overload. That
 * overload first trims the path in place with FixPath, then sets the priority from the list
 * position and calls a MapTo* builder, which decrypts any encrypted secrets with an RSA key loaded
 * from the profile folder. The remaining members convert enums between the two models and build
 * server locations from offsite refresh details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using Lannoto.Base.Security;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.MspClient.Mappers
{
    using Common = WelleRix.Contracts.Dto.Enums.Common;

    /// <summary>
    /// Stateless conversions; every call builds new objects, except FixPath and the pool-based
    /// ToServerBackupLocation, which change objects passed in.
    /// </summary>
    public static class BackupLocationMapper
    {
        /// <summary>
        /// Builds the brief for one pool. Each location is marked as secondary exactly when the
        /// pool is not primary, so a whole non-primary pool comes out with SecondaryLocation =
        /// true. BackupLocations and Subscribers must be non-null, because foreach over null
        /// throws.
        /// </summary>
        public static BackupLocationPoolBrief MapBackupPool(BackupLocationPool pool)
        {
            var backupLocationPool = new BackupLocationPoolBrief
            {
                Id = pool.ID,
                IsDriveRotation = IsDriveRotation(pool.PoolLabel),
                BackupLocations = new List<BackupLocationBrief>(),
                Subscribers = new List<BackupLocationPoolSubscribersBrief>(),
                IsPrimary = pool.IsPrimary,
                IsDefault = pool.IsDefault,
                IsCMCManaged = pool.IsCMCManaged,
                OffsiteServerId = pool.OffsiteServerId,
                BackupPriority = pool.BackupPriority
            };
            foreach (var backuplocation in pool.BackupLocations)
            {
                // Passes the pool-level primary flag down, because the per-location builders
                // cannot see the pool.
                backupLocationPool.BackupLocations.Add(MapBackupLocation(backuplocation, !pool.IsPrimary));
            }
            foreach (var subscriberVmInfo in pool.Subscribers)
            {
                // Subscribers are copied field by field into new brief objects, so the brief
                // shares no subscriber instances with the pool.
                backupLocationPool.Subscribers.Add(new BackupLocationPoolSubscribersBrief
                {
                    Id = subscriberVmInfo.ID,
                    HostId = subscriberVmInfo.HostId,
                    HostLabel = subscriberVmInfo.HostLabel,
                    VirtualMachineName = subscriberVmInfo.VirtualMachineName,
                    VirtualMachineSystemId = subscriberVmInfo.VirtualMachineSystemId
                });
            }
            return backupLocationPool;
        }

        /// <summary>
        /// Invariant, case-insensitive equality with the whole label: "Rotation" gives true,
        /// "rotation-2" gives false. A null label throws, because Equals is called on it.
        /// </summary>
        public static bool IsDriveRotation(string poolLabel)
        {
            return poolLabel.Equals("rotation", StringComparison.InvariantCultureIgnoreCase);
        }

        public static IEnumerable<BackupLocationBrief> MapBackupLocations(IEnumerable<BackupLocation> backupLocations, bool secondaryLocation)
        {
            // ToList runs the mapping right away, so an unknown location type throws here rather
            // than later when the result is enumerated.
            return backupLocations.Select(backupLocation => MapBackupLocation(backupLocation, secondaryLocation)).ToList();
        }

        /// <summary>
        /// Picks the builder from the LocationType enum, not from the runtime type. If the object's
        /// class does not match its enum value, the "as" cast gives null and the builder throws on
        /// its first member access. Any enum value without a case, Undefined included, throws the
        /// generic exception below.
        /// </summary>
        public static BackupLocationBrief MapBackupLocation(BackupLocation backupLocation, bool secondaryLocation)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Network:
                    return MapNetwork(backupLocation as NetworkBackupLocation, secondaryLocation);
                case LocationType.Server:
                    return MapServer(backupLocation as ServerBackupLocation, secondaryLocation);
                case LocationType.Local:
                    return MapLocal(backupLocation as LocalBackupLocation, secondaryLocation);
                case LocationType.Cloud:
                    return MapCloud(backupLocation as CloudBackupLocation, secondaryLocation);
                case LocationType.S3:
                    return MapS3(backupLocation as S3BackupLocation, secondaryLocation);
                default:
                    throw new Exception("ALTERR_MSP_STUB");
            }
        }

        private static BackupLocationBrief MapNetwork(NetworkBackupLocation networkBackupLocation, bool secondaryLocation)
        {
            // LocationPath and Description are both built by the same description formatter.
            // Domain, user name and password are set to null on purpose, so no network credential
            // goes out in the brief.
            return new BackupLocationBrief
            {
                Id = networkBackupLocation.ID,
                Priority = networkBackupLocation.Priority,
                SecondaryLocation = secondaryLocation,
                LocationPath = Utilities.FormatBackupLocationDescription(networkBackupLocation),
                Description = Utilities.FormatBackupLocationDescription(networkBackupLocation),
                Name = Utilities.FormatBackupLocationName(networkBackupLocation),
                LocationType = Common.BackupLocationType.Network,
                Domain = null,
                Username = null,
                Password = null
            };
        }

        private static BackupLocationBrief MapServer(ServerBackupLocation serverBackupLocation, bool secondaryLocation)
        {
            // The user name is copied when a credential exists, or set to empty when none does.
            // The password is always null. The stored ports fill the V9 port fields, and
            // AosVersion is always Vmb9.
            return new BackupLocationBrief
            {
                Id = serverBackupLocation.ID,
                Priority = serverBackupLocation.Priority,
                SecondaryLocation = secondaryLocation,
                Description = Utilities.FormatBackupLocationDescription(serverBackupLocation),
                Name = Utilities.FormatBackupLocationName(serverBackupLocation),
                LocationType = Common.BackupLocationType.Server,
                Username = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Username,
                Password = null,
                ServerAddress = serverBackupLocation.ServerAddress,
                ControlPortV9 = serverBackupLocation.ControlPort,
                DataPortV9 = serverBackupLocation.DataPort,
                ReplicationDataPort = serverBackupLocation.ReplicationDataPort,
                AosVersion = Common.AosVersion.Vmb9
            };
        }

        private static BackupLocationBrief MapLocal(LocalBackupLocation localBackupLocation, bool secondaryLocation)
        {
            // A null FreeSpace becomes 0, while Size is copied as it is.
            var brief = new BackupLocationBrief
            {
                Id = localBackupLocation.ID,
                Priority = localBackupLocation.Priority,
                SecondaryLocation = secondaryLocation,
                Description = Utilities.FormatBackupLocationDescription(localBackupLocation),
                LocationType = Common.BackupLocationType.Local,
                VolumeName = localBackupLocation.VolumeName,
                VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
                Name = Utilities.FormatBackupLocationName(localBackupLocation),
                Size = localBackupLocation.Size,
                FreeSpace = localBackupLocation.FreeSpace ?? 0
            };
            // The host id and label are filled in only when the location is attached to a host;
            // otherwise they keep the brief's default values.
            if (localBackupLocation.ConnectedToHost != null)
            {
                brief.ConnectedToHostId = localBackupLocation.ConnectedToHost.ID;
                brief.ConnectedToHostLabel = localBackupLocation.ConnectedToHost.HostLabel;
            }
            return brief;
        }

        private static BackupLocationBrief MapCloud(Vmb.SharedContracts.Data.Config.CloudBackupLocation cloudBackupLocation, bool secondaryLocation)
        {
            // The stored password is never copied into the brief. It is only read as a connection
            // string, to find a display user name; the stored user name (or empty) is the fallback
            // when none can be parsed.
            return new BackupLocationBrief
            {
                Id = cloudBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(cloudBackupLocation),
                Name = Utilities.FormatBackupLocationName(cloudBackupLocation),
                SecondaryLocation = secondaryLocation,
                Priority = cloudBackupLocation.Priority,
                LocationType = MapLocationType(cloudBackupLocation.LocationType),
                Username = ComputeAzureUsername(cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.Username, cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.Password),
                CloudType = cloudBackupLocation.CloudType.ToCloudBackupLocationType()
            };
        }

        private static BackupLocationBrief MapS3(Vmb.SharedContracts.Data.Config.S3BackupLocation s3BackupLocation, bool secondaryLocation)
        {
            // S3 briefs carry no credential fields. Only the provider type and the immutability
            // flag are added to the shared fields.
            return new BackupLocationBrief
            {
                Id = s3BackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(s3BackupLocation),
                Name = Utilities.FormatBackupLocationName(s3BackupLocation),
                SecondaryLocation = secondaryLocation,
                Priority = s3BackupLocation.Priority,
                LocationType = MapLocationType(s3BackupLocation.LocationType),
                S3Type = s3BackupLocation.S3Type.ToS3BackupLocationType(),
                IsImmutable = s3BackupLocation.IsImmutable,
            };
        }

        /// <summary>
        /// From the API enum to the stored enum. The API enum's S3 value has no case here, so it
        /// falls to Undefined, while the reverse overload does map S3.
        /// </summary>
        public static LocationType MapLocationType(Common.BackupLocationType type)
        {
            switch (type)
            {
                case Common.BackupLocationType.Local:
                    return LocationType.Local;
                case Common.BackupLocationType.Network:
                    return LocationType.Network;
                case Common.BackupLocationType.Server:
                    return LocationType.Server;
                case Common.BackupLocationType.Cloud:
                    return LocationType.Cloud;
                default:
                    return LocationType.Undefined;
            }
        }

        /// <summary>
        /// From the stored enum to the API enum. Each defined location kind, S3 included, maps to
        /// the value of the same name; anything else maps to Undefined.
        /// </summary>
        public static Common.BackupLocationType MapLocationType(LocationType type)
        {
            switch (type)
            {
                case LocationType.Local:
                    return Common.BackupLocationType.Local;
                case LocationType.Network:
                    return Common.BackupLocationType.Network;
                case LocationType.Server:
                    return Common.BackupLocationType.Server;
                case LocationType.Cloud:
                    return Common.BackupLocationType.Cloud;
                case LocationType.S3:
                    return Common.BackupLocationType.S3;
                default:
                    return Common.BackupLocationType.Undefined;
            }
        }

        /// <summary>
        /// Extension form of the overload above, so callers can write type.ToBackupLocationType().
        /// </summary>
        public static Common.BackupLocationType ToBackupLocationType(this LocationType type)
        {
            return MapLocationType(type);
        }

        /// <summary>
        /// The inverse of IsDriveRotation. Only true gives "rotation"; false and null both give an
        /// empty label, so any other label a pool had before is not kept through a round trip.
        /// </summary>
        private static string GetPoolLabel(bool? isDriveRotation)
        {
            return isDriveRotation.HasValue && isDriveRotation.Value ? "rotation" : string.Empty;
        }

        /// <summary>
        /// Returns an empty string for null or empty input, without loading a key. Otherwise it
        /// loads the RSA key from the MSP PKI path on every call, decodes the cipher from Base64,
        /// decrypts it with PKCS#1 v1.5 padding (fOAEP = false) and reads the bytes as UTF-8.
        /// </summary>
        private static string DecryptCipher(IProviderFactory providerFactory, string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return string.Empty;
            string decryptCipher;
            // The using block disposes the key provider even when decryption throws. Bad Base64
            // throws FormatException, and a wrong key or bad padding throws
            // CryptographicException; neither is caught here.
            using(RSACryptoServiceProvider rsaCryptoServiceProvider = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath))
            {
                byte[] toDecryptBytes = Convert.FromBase64String(cipher);
                decryptCipher = Encoding.UTF8.GetString(rsaCryptoServiceProvider.Decrypt(toDecryptBytes, false));
            }
           

            return decryptCipher;
        }

        /// <summary>
        /// Changes the brief in place, before it is mapped inbound, by removing a trailing "VMB9"
        /// folder from its path. Only Local and Network briefs are touched.
        /// </summary>
        private static void FixPath(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief)
        {
            switch (backupLocationBrief.LocationType)
            {
                case Common.BackupLocationType.Local:
                    // Local paths are trimmed only when they end with "VMB9\" including the
                    // backslash. For example, "D:\Backups\VMB9\" becomes "D:\Backups\", while
                    // "D:\Backups\VMB9" stays as it is.
                    if (!string.IsNullOrEmpty(backupLocationBrief.LocationPath) && backupLocationBrief.LocationPath.EndsWith("VMB9\\"))
                    {
                        backupLocationBrief.LocationPath = backupLocationBrief.LocationPath.Substring(0,
                            backupLocationBrief.LocationPath.LastIndexOf("VMB9", StringComparison.Ordinal));
                    }
                    break;
                case Common.BackupLocationType.Network:
                    // Network paths are trimmed with or without the trailing backslash. Unlike the
                    // local case there is no null check here, so a network brief must carry a
                    // LocationPath.
                    if (backupLocationBrief.LocationPath.EndsWith("VMB9\\") || backupLocationBrief.LocationPath.EndsWith("VMB9"))
                    {
                        // Trims only when the path has more than two non-empty segments.
                        // "\\srv\share\VMB9" has three (srv, share, VMB9) and becomes
                        // "\\srv\share\". "\\srv\VMB9" has only two and stays unchanged, so a
                        // share named VMB9 is kept.
                        if (backupLocationBrief.LocationPath.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Length > 2)
                        {
                            backupLocationBrief.LocationPath = backupLocationBrief.LocationPath.Substring(0,
                                backupLocationBrief.LocationPath.LastIndexOf("VMB9", StringComparison.Ordinal));
                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// Builds the stored pool from a brief. Each location's priority comes from its position in
        /// the brief list, and a null IsCMCManaged becomes false. The briefs inside
        /// backupLocationPool are changed by FixPath as they are mapped.
        /// </summary>
        public static BackupLocationPool MapBackupLocationPool(IProviderFactory providerFactory, BackupLocationPoolBrief backupLocationPool)
        {
            var pool = new BackupLocationPool
            {
                ID = backupLocationPool.Id,
                IsPrimary = backupLocationPool.IsPrimary,
                IsDefault = backupLocationPool.IsDefault,
                IsCMCManaged = backupLocationPool.IsCMCManaged ?? false,
                OffsiteServerId = backupLocationPool.OffsiteServerId,
                BackupLocations = backupLocationPool.BackupLocations.Select((backupLocation, index) => MapBackupLocation(providerFactory, backupLocation, backupLocationPool.Id, index)).ToList(),
                PoolLabel = GetPoolLabel(backupLocationPool.IsDriveRotation),
                PriorityType = BackupLocationPoolPriorityType.Custom,
                BackupPriority = backupLocationPool.BackupPriority
            };
            return pool;
        }

        /// <summary>
        /// Converts one brief into a stored location. It first changes the brief's path through
        /// FixPath, then picks a builder by location type.
        /// </summary>
        public static BackupLocation MapBackupLocation(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief, string poolId, int index)
        {
            FixPath(providerFactory, backupLocationBrief);

            // The list position is zero-based and priorities start at 1. For example, the third
            // brief (index 2) gets priority 3.
            var priorityLocation = index;
            priorityLocation++;
            // A C# enum cast converts by numeric value, not by name. The right builder is chosen
            // only when the API enum and the stored enum share the same underlying numbers.
            switch ((LocationType)backupLocationBrief.LocationType)
            {
                case LocationType.Network:
                    return MapToNetwork(providerFactory, backupLocationBrief, poolId, priorityLocation);
                case LocationType.Server:
                    return MapToServer(providerFactory, backupLocationBrief, poolId, priorityLocation);
                case LocationType.Local:
                    return MapToLocal(backupLocationBrief, poolId, priorityLocation);
                case LocationType.Cloud:
                    // The cloud builder takes no priority argument; it keeps the Priority carried
                    // in the brief.
                    return MapToCloud(providerFactory, backupLocationBrief, poolId);
                default:
                    // Any other type, S3 included, gives a bare BackupLocation with none of the
                    // brief's fields copied.
                    return new BackupLocation();
            }
        }

        /// <summary>
        /// Only Azure has a counterpart; every other stored cloud type becomes None.
        /// </summary>
        public static Common.CloudBackupLocationType ToCloudBackupLocationType(
            this CloudBackupLocation.CloudBackupLocationType type)
        {
            if (type == CloudBackupLocation.CloudBackupLocationType.Azure)
            {
                return Common.CloudBackupLocationType.Azure;
            }
            return Common.CloudBackupLocationType.None;
        }
        /// <summary>
        /// Inverse of the converter above: Azure maps to Azure, and everything else maps to None.
        /// </summary>
        public static CloudBackupLocation.CloudBackupLocationType ToCloudBackupLocationType(
            this Common.CloudBackupLocationType type)
        {
            if (type == Common.CloudBackupLocationType.Azure)
            {
                return CloudBackupLocation.CloudBackupLocationType.Azure;
            }
            return CloudBackupLocation.CloudBackupLocationType.None;
        }
        /// <summary>
        /// Amazon maps to Amazon. None, and any value without a case, maps to None.
        /// </summary>
        public static Common.S3BackupLocationType ToS3BackupLocationType(
            this S3BackupLocationType type)
        {
            switch (type)
            {
                case S3BackupLocationType.None:
                    return Common.S3BackupLocationType.None;
                case S3BackupLocationType.Amazon:
                    return Common.S3BackupLocationType.Amazon;
                default:
                    return Common.S3BackupLocationType.None;
            }
        }
        /// <summary>
        /// Null user name and domain become empty strings. The password arrives as RSA-encrypted
        /// Base64 and is decrypted here. An empty password gives an empty string without a key
        /// being loaded.
        /// </summary>
        private static BackupLocation MapToNetwork(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief, string poolId, int priorityLocation)
        {
            return new NetworkBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = poolId,
                Priority = priorityLocation,
                UncPath = backupLocationBrief.LocationPath,
                Credential =
                    new NetworkCredential(string.Empty, backupLocationBrief.Username ?? string.Empty,
                        DecryptCipher(providerFactory, backupLocationBrief.Password) ?? string.Empty,
                        backupLocationBrief.Domain ?? string.Empty),
            };
        }

        /// <summary>
        /// Splits the path at colons to get the drive and the folder. For example,
        /// "E:\Backups\Data" gives DeviceId "E:" and Directory "Backups\Data". A path with no
        /// colon, such as "Backups", gives DeviceId "Backups:" with an empty Directory. Text after
        /// a second colon is dropped, and a null path throws.
        /// </summary>
        private static BackupLocation MapToLocal(BackupLocationBrief backupLocationBrief, string poolId, int priorityLocation)
        {
            var data = backupLocationBrief.LocationPath.Split(new[] { ':' });
            var deviceId = data[0] + ":";
            var directory = string.Empty;
            if (data.Length > 1)
            {
                directory = data[1].TrimStart('\\');
            }
            var backupLocation = new LocalBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = poolId,
                Priority = priorityLocation,
                VolumeSerialNumber = backupLocationBrief.VolumeSerialNumber,
                VolumeName = backupLocationBrief.VolumeName,
                DeviceId = deviceId,
                Name = backupLocationBrief.Name,
                FileSystem = backupLocationBrief.FileSystemType,
                Directory = directory,
                Size = backupLocationBrief.Size ?? 0,
                FreeSpace = backupLocationBrief.FreeSpace,
            };
            // A null or empty host id leaves the location without a host; otherwise a new host
            // object is built from the id and label.
            backupLocation.ConnectedToHost = string.IsNullOrEmpty(backupLocationBrief.ConnectedToHostId)
                ? null
                : new BackupLocationParentHost
                {
                    ID = backupLocationBrief.ConnectedToHostId,
                    HostLabel = backupLocationBrief.ConnectedToHostLabel
                };

            // Null parts become empty strings. Unlike the network and server builders, the
            // password is stored as supplied and is not passed through DecryptCipher.
            backupLocation.SharedAsCredentials = new NetworkCredential(string.Empty,
                backupLocationBrief.Username ?? string.Empty,
                backupLocationBrief.Password ?? string.Empty, backupLocationBrief.Domain ?? string.Empty);

            return backupLocation;
        }

        /// <summary>
        /// Decrypts the password like the network builder, but passes the user name through
        /// unchanged, even when it is null. The server type comes from GetServerType.
        /// </summary>
        private static BackupLocation MapToServer(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief, string poolId, int priorityLocation)
        {
            var backupLocation = new ServerBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = poolId,
                Priority = priorityLocation,
                Credential =
                    new UserAccountCredential(string.Empty, backupLocationBrief.Username,
                        DecryptCipher(providerFactory, backupLocationBrief.Password)),
                ServerType = GetServerType(backupLocationBrief.ServerType),
                ReplicationDataPort = backupLocationBrief.ReplicationDataPort
            };
            // A null V9 port keeps whatever value the new ServerBackupLocation already holds,
            // instead of being set to null.
            backupLocation.ControlPort = backupLocationBrief.ControlPortV9 ?? backupLocation.ControlPort;
            backupLocation.DataPort = backupLocationBrief.DataPortV9 ?? backupLocation.DataPort;
            // The address is set through SetServerAddress after the ports, rather than by a
            // property in the initializer.
            backupLocation.SetServerAddress(backupLocationBrief.ServerAddress);

            return backupLocation;
        }

        /// <summary>
        /// The brief's Password holds an Azure connection string whose secret part is
        /// RSA-encrypted. Only that part is decrypted, then the whole string is rebuilt, stored as
        /// the credential password, and parsed for a display user name.
        /// </summary>
        private static BackupLocation MapToCloud(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief, string poolId)
        {
            var azureConnectionString = new AzureConnectionString(backupLocationBrief.Password);

            // An empty AccountKey value is taken to mean the string uses a shared access signature
            // instead.
            var isKeyNotExisting = string.IsNullOrEmpty(azureConnectionString.GetParameterValue("AccountKey"));
            var parameterName = isKeyNotExisting ? "SharedAccessSignature" : "AccountKey";

            var parameterValue = azureConnectionString.GetParameterValue(parameterName);
            UserAccountCredential userAccountCredential;
            if (isKeyNotExisting)
            {
                // The signature is itself a list of parameters joined by "&". Only its "sig" value
                // is encrypted, so only that value is decrypted and written back before the
                // signature goes back into the outer string.
                var azureSharedKeySignature = new AzureConnectionString(parameterValue, "&");
                var sigValue = azureSharedKeySignature.GetParameterValue("sig");
                var decryptCipher = DecryptCipher(providerFactory, sigValue);
                azureSharedKeySignature.UpdateParameterValue("sig", decryptCipher);
                azureConnectionString.UpdateParameterValue(parameterName, azureSharedKeySignature.ToString());
            }
            else
            {
                // In account-key form the whole key value is encrypted, and it is replaced with
                // its decrypted text.
                var decryptParameter = DecryptCipher(providerFactory, parameterValue);
                azureConnectionString.UpdateParameterValue(parameterName, decryptParameter);
            }

            // The user name is parsed from the decrypted string with an empty fallback, so a
            // string the parser cannot read gives an empty or fixed label instead of a real name.
            userAccountCredential = new UserAccountCredential(string.Empty, ComputeAzureUsername(string.Empty, azureConnectionString.ToString()), azureConnectionString.ToString());

            return new CloudBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = poolId,
                Priority = backupLocationBrief.Priority,
                Credential = userAccountCredential,
                CloudType = backupLocationBrief.CloudType.ToCloudBackupLocationType(),
                ContainerName = backupLocationBrief.ContainerName,
                IsImmutable = backupLocationBrief.IsImmutable,
                ImmutableRetentionDays = backupLocationBrief.ImmutableRetentionDays,
            };
        }

        /// <summary>
        /// A null server type, or a value without a case here, defaults to SecondaryLocationV9.
        /// </summary>
        private static ServerBackupLocationType GetServerType(Common.ServerBackupLocationType? serverType)
        {
            if (serverType.HasValue)
            {
                switch (serverType.Value)
                {
                    case Common.ServerBackupLocationType.SecondaryLocationV9:
                        return ServerBackupLocationType.SecondaryLocationV9;
                    case Common.ServerBackupLocationType.LegacyLocation:
                        return ServerBackupLocationType.LegacyLocation;
                    case Common.ServerBackupLocationType.CenterDevice:
                        return ServerBackupLocationType.CenterDevice;
                    case Common.ServerBackupLocationType.CenterDeviceBackupManager:
                        return ServerBackupLocationType.CenterDeviceBackupManager;
                }
            }
            return ServerBackupLocationType.SecondaryLocationV9;
        }

        /// <summary>
        /// Builds a new server location from the refresh details. The account id goes into
        /// BackupLocationPoolId, the credential has a user name but an empty password, and the
        /// priority is 0.
        /// </summary>
        public static ServerBackupLocation ToServerBackupLocation(this RefreshOffsiteLocationDetails account)
        {
            return new ServerBackupLocation
            {
                BackupLocationPoolId = account.AccountId,
                ServerAddress = account.ServerAddress,
                DataPort = account.DataPort,
                ControlPort = account.ControlPort,
                Credential =
                    new UserAccountCredential(string.Empty, account.Username, string.Empty),
                Priority = 0
            };
        }

        /// <summary>
        /// Changes and returns the pool's first location itself, not a copy, so the pool sees the
        /// new address, ports and account id. The credential and priority stay as they were. The
        /// first location must exist and must be a ServerBackupLocation, or the cast throws.
        /// </summary>
        public static ServerBackupLocation ToServerBackupLocation(this RefreshOffsiteLocationDetails account, BackupLocationPool pool)
        {
            var serverBackupLocation = (ServerBackupLocation)pool.BackupLocations[0];
            serverBackupLocation.ServerAddress = account.ServerAddress;
            serverBackupLocation.DataPort = account.DataPort;
            serverBackupLocation.ControlPort = account.ControlPort;
            serverBackupLocation.BackupLocationPoolId = account.AccountId;
            return serverBackupLocation;
        }

        /// <summary>
        /// Vmb 9 support the following format for connectionstrings: accountname=&lt;account&gt;;accountkey=&lt;key&gt;
        /// V9.5 support the following format:  
        /// https://myaccount.blob.core.windows.net/?sv=&lt;version&gt;&amp;sig=&lt;signature&gt;&amp;...
        /// </summary>
        /// <param name="fallBackUsername">User name provider</param>
        /// <param name="password">Provided connection string</param>
        /// <returns>The provided username or the account/device name if this could be found in the provided password.</returns>
        private static string ComputeAzureUsername(string fallBackUsername, string password)
        {
            // Every failure path below either leaves this fallback or sets a fixed label, so the
            // method does not throw.
            var username = fallBackUsername;
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    // The search runs on a lower-cased copy, so "AccountName=" matches in any
                    // letter case, while the name itself is cut from the original and keeps its
                    // letter case. For example, "AccountName=Acct1;AccountKey=k" gives "Acct1".
                    var indexOfAccountName = password.ToLower().IndexOf("accountname=", StringComparison.Ordinal);
                    if (indexOfAccountName > -1)
                    {
                        var startIndex = indexOfAccountName + "accountname=".Length;
                        // When no ";" follows the name, IndexOf gives -1 and the negative length
                        // makes Substring throw. The outer catch then leaves the fallback user
                        // name.
                        var endIndexOfUserName = password.ToLower().IndexOf(";", startIndex, StringComparison.Ordinal);
                        username = password.Substring(startIndex, endIndexOfUserName - startIndex);
                    }
                    else
                    {
                        try
                        {
                            // Split always returns at least one element, so the length check
                            // always passes. Only the first ";"-separated segment is looked at.
                            var uris = password.ToLower().Split(new[] { ';' });
                            if (uris.Length > 0)
                            {
                                var urisSplitted = uris[0].Split(new[] { '=' });
                                if (urisSplitted.Length > 1)
                                {
                                    // The first host label is used as the account name. If the
                                    // segment has no "=", the fallback stays.
                                    username = new Uri(urisSplitted[1]).Host.Split('.')[0];
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Text that cannot be parsed as an absolute URI makes the Uri
                            // constructor throw, and this fixed label is used instead of the
                            // fallback.
                            username = "Azure Storage Account (SAS)";
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
            // Returns the parsed account name, the fixed SAS label, or the fallback given by the
            // caller.
            return username;
        }
    }
}
