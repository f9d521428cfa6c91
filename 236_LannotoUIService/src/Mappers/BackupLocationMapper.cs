/*
 * Converts backup location data between the service's contract types and the Brief DTO types, in
 * both directions. Pools become pool briefs together with their locations and subscribed virtual
 * machines, and pool briefs are rebuilt into pools. Each single location is dispatched on its
 * LocationType to a per-type routine for local, network or server locations. The outbound routines
 * build names and descriptions through Utilities and stamp the owning pool's primary flag, while
 * the inbound routines rebuild credential objects from flat string fields. MapStatus is separate:
 * it turns an availability result and a free-space reading into success flags plus failure
 * messages.
 */
namespace Lannoto.UI.Service.Mappers
{
    using System.Linq;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.LocationManagement;
    using Interface.Dto;
    using Helpers;
    using Resources.Strings;

    public static class BackupLocationMapper
    {
        /// <summary>
        /// Builds a pool brief by copying the scalar fields, storing PriorityType as its integer
        /// value and deriving ComputedPoolLabel from the whole pool through Utilities, then fills
        /// the brief's location and virtual machine lists.
        /// </summary>
        public static BackupLocationPoolBrief MapBackupLocationPoolBrief(BackupLocationPool backupLocationPool)
        {
            var result = new BackupLocationPoolBrief
                             {
                                 Id =
                                     backupLocationPool.ID,
                                 PoolLabel
                                     = backupLocationPool.PoolLabel,
                                 ComputedPoolLabel =
                                     Utilities
                                     .FormatBackupLocationPoolLabel(
                                         backupLocationPool),
                                 IsPrimary =
                                     backupLocationPool
                                     .IsPrimary,
                                 PriorityType =
                                     (int)
                                     backupLocationPool.PriorityType,
                                 SubscriberCount =
                                     backupLocationPool.
                                     SubscriberCount
                             };

            // Every location brief receives the pool's IsPrimary, so all locations of one pool
            // report the same flag; briefs made through MapBackupLocationBriefs without that
            // argument keep IsPrimary null instead.
            foreach (BackupLocation backupLocation in backupLocationPool.BackupLocations)
            {
                result.BackupLocations.Add(
                    MapBackupLocationBrief(
                        backupLocation,
                        backupLocationPool.IsPrimary));
            }

            // Subscribers are mapped in name order, each with its own HostLabel rather than one
            // shared host value.
            foreach (
                var vm in
                    backupLocationPool.Subscribers.OrderBy(x => x.VirtualMachineName))
            {
                result.VirtualMachines.Add(
                    VirtualMachineSummaryMapper.MapVirtualMachine(
                        vm,
                        vm.HostLabel));
            }

            // Sorting the vm's naturally
            result.VirtualMachines.Sort(
                (x, y) =>
                    new NaturalSort().Compare(
                        x.VirtualMachineName.ToLower(),
                        y.VirtualMachineName.ToLower()));

            // The list returned here is ordered by the NaturalSort comparison over lowercased
            // names, not by the earlier OrderBy, so names that differ only in letter case compare
            // as equal.
            return result;
        }

        /// <summary>
        /// ToList runs the mapping once, at call time, so enumerating the result again neither
        /// re-maps the pools nor re-reads the source sequence.
        /// </summary>
        public static IEnumerable<BackupLocationPoolBrief> MapBackupLocationPoolBriefs(
            IEnumerable<BackupLocationPool> backupLocationPools)
        {
            return
                backupLocationPools.Select(MapBackupLocationPoolBrief)
                    .ToList();
        }

        /// <summary>
        /// The brief carries LocationType as an integer, which is cast back to the enum to choose
        /// the concrete subtype; any value other than Network, Server or Local yields a base
        /// BackupLocation from its default constructor.
        /// </summary>
        public static BackupLocation MapBackupLocation(BackupLocationBrief backupLocationBrief)
        {
            switch ((LocationType)backupLocationBrief.LocationType)
            {
                case LocationType.Network:
                    return MapToNetwork(backupLocationBrief);
                case LocationType.Server:
                    return MapToServer(backupLocationBrief);
                case LocationType.Local:
                    return MapToLocal(backupLocationBrief);
            }

            return new BackupLocation();
        }             

        /// <summary>
        /// The same isPrimary value is copied into every brief; when it is left null, each brief's
        /// IsPrimary stays null.
        /// </summary>
        public static IEnumerable<BackupLocationBrief> MapBackupLocationBriefs(
            IEnumerable<BackupLocation> backupLocations, bool? isPrimary = null)
        {
            return
                backupLocations.Select(
                    (BackupLocation backupLocation) => MapBackupLocationBrief(backupLocation, isPrimary)).
                    ToList();
        }

        /// <summary>
        /// Each brief goes through MapBackupLocation, so unknown location types become base
        /// BackupLocation objects instead of being dropped; ToList makes the result a fixed list.
        /// </summary>
        public static IEnumerable<BackupLocation> MapBackupLocations(IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            return backupLocationBriefs.Select(MapBackupLocation).ToList();
        }

        /// <summary>
        /// Inverse of MapBackupLocationPoolBrief for the editable fields only: the brief's
        /// VirtualMachines and ComputedPoolLabel are not read, and PriorityType is cast from its
        /// integer back to the enum.
        /// </summary>
        public static BackupLocationPool MapBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return new BackupLocationPool()
            {
                ID = backupLocationPool.Id,
                IsPrimary = backupLocationPool.IsPrimary,
                BackupLocations = backupLocationPool.BackupLocations.Select(MapBackupLocation).ToList(),
                PoolLabel = backupLocationPool.PoolLabel,
                PriorityType =
                    (BackupLocationPoolPriorityType)backupLocationPool.PriorityType,
                SubscriberCount = backupLocationPool.SubscriberCount
            };
        }

        /// <summary>
        /// Translates a location check result into the brief shown for it: the availability status
        /// decides the connection and validity flags and texts, and FreeSpace decides the
        /// space-check part.
        /// </summary>
        public static BackupLocationStatusBrief MapStatus(BackupLocationStatus backupLocationStatus)
        {
            var backupLocationStatusBrief = new BackupLocationStatusBrief();

            // Each listed failure sets both flags false and puts the same message into both the
            // connection and the validity reason; a status value not listed here leaves those four
            // members as the new brief holds them.
            switch (backupLocationStatus.BackupLocationAvailablity)
            {
                case BackupLocationAvailablityStatus.Success:
                    backupLocationStatusBrief.ConnectionSuccess = true;
                    backupLocationStatusBrief.ValiditySuccess = true;
                    break;

                case BackupLocationAvailablityStatus.SourceAndDestinationOverlap:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    // The message text is looked up by key on the UiExceptions resource type
                    // through Utilities.GetResource, with one key for each failure status.
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_293");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_293");
                    break;

                case BackupLocationAvailablityStatus.InvalidCredentials:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_294");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_294");
                    break;

                case BackupLocationAvailablityStatus.VolumeSerialMismatch:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_295");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_295");
                    break;

                case BackupLocationAvailablityStatus.DestinationNotAccessible:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_296");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_296");
                    break;

                case BackupLocationAvailablityStatus.UnknownError:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_297");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_297");
                    break;

                case BackupLocationAvailablityStatus.SourceAndDestinationEqual:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ValiditySuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_298");
                    backupLocationStatusBrief.ValidityFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_298");
                    break;
            }
         
            // A non-null FreeSpace marks the space check as passed and copies both FreeSpace and
            // TotalSpace unchanged.
            if (backupLocationStatus.FreeSpace != null)
            {
                backupLocationStatusBrief.FreeSpaceCheckSuccess = true;
                backupLocationStatusBrief.FreeSpace = backupLocationStatus.FreeSpace;
                backupLocationStatusBrief.TotalSpace = backupLocationStatus.TotalSpace;
            }
            else
            {
                // A null FreeSpace means there is no space reading: both sizes are reported as 0
                // and a failure reason is set, while FreeSpaceCheckSuccess is not assigned in this
                // branch.
                backupLocationStatusBrief.FreeSpace = 0;
                backupLocationStatusBrief.TotalSpace = 0;
                backupLocationStatusBrief.FreeSpaceCheckFailedReason = Utilities.GetResource(typeof (UiExceptions), "ALTERR_USERINTERFACESERVICE_299");
            }

            return backupLocationStatusBrief;
        }

        /// <summary>
        /// Chooses the outbound routine from the LocationType property rather than from the
        /// object's runtime type, then casts with as to the matching subclass before handing it on.
        /// </summary>
        private static BackupLocationBrief MapBackupLocationBrief(BackupLocation backupLocation,
            bool? isPrimary = null)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Network:
                    // The as cast gives null when the object is not a NetworkBackupLocation, so
                    // LocationType and the concrete class have to agree for the mapping to work.
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    return MapNetwork(networkBackupLocation, isPrimary);
                case LocationType.Server:
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    return MapServer(serverBackupLocation, isPrimary);
                case LocationType.Local:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    return MapLocal(localBackupLocation, isPrimary);
            }

            // A LocationType outside the three handled cases yields an empty brief built by its
            // default constructor.
            return new BackupLocationBrief();
        }

        /// <summary>
        /// Flattens a local location into a brief, including its drive details and, when the
        /// location is shared, the share path, account details and the host part of the share path.
        /// </summary>
        private static BackupLocationBrief MapLocal(LocalBackupLocation localBackupLocation,
             bool? isPrimary = null)
        {
            // Null inputs become defaults here: a missing FreeSpace becomes 0, an unshared
            // location gets an empty CredentialId, and a location with no host gets a new empty
            // HostBrief instead of null.
            var backupLocationBrief = new BackupLocationBrief
            {
                Id = localBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(localBackupLocation),
                BackupLocationPoolId = localBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                Priority = localBackupLocation.Priority,
                LocationType = (int)localBackupLocation.LocationType,
                VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
                VolumeName = localBackupLocation.VolumeName,
                DeviceId = localBackupLocation.DeviceId,
                Name = Utilities.FormatBackupLocationName(localBackupLocation),
                FileSystem = localBackupLocation.FileSystem,
                Directory = localBackupLocation.Directory,
                Size = localBackupLocation.Size,
                LastUsedDeviceId = localBackupLocation.LastUsedDeviceId,
                DriveTypeId = localBackupLocation.DriveTypeId,
                FreeSpace = localBackupLocation.FreeSpace.GetValueOrDefault(),
                CredentialId = localBackupLocation.SharedAsCredentials == null ? string.Empty : localBackupLocation.SharedAsCredentials.ID,
                ConnectedToHost = localBackupLocation.ConnectedToHost != null ? HostMapper.Map(localBackupLocation.ConnectedToHost) : new HostBrief()
            };

            // The SharingOptions details are filled only when sharing credentials exist; otherwise
            // they stay as the brief created them.
            if (localBackupLocation.SharedAsCredentials != null)
            {
                backupLocationBrief.SharingOptions.ShareAsPath = localBackupLocation.SharedAsPath;
                // Username and Password are read through a cast to UserAccountCredential, so the
                // stored sharing credential must be of that type or the cast throws.
                backupLocationBrief.SharingOptions.Username = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username;
                backupLocationBrief.SharingOptions.Password = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Password;
                backupLocationBrief.SharingOptions.Domain = localBackupLocation.SharedAsCredentials.Domain;
                // CreateNewUserAccount is derived rather than stored: it is true only when the
                // sharing account name begins with the fixed prefix tested here, and the test is
                // case-sensitive.
                backupLocationBrief.SharingOptions.CreateNewUserAccount = localBackupLocation.SharedAsCredentials.Username.StartsWith("LannotoUser_");

                // The host part is taken only when a share path exists and does not contain
                // "localhost" in any letter case; otherwise IpAddress is left untouched.
                if(!string.IsNullOrEmpty(localBackupLocation.SharedAsPath) && !localBackupLocation.SharedAsPath.ToLower().Contains("localhost")) 
                {
                    // Leading backslashes are stripped and the text before the next backslash is
                    // kept, so a path \\host\share\sub gives "host", and a path with no further
                    // backslash is returned whole.
                    string untrimmedIpAddress = localBackupLocation.SharedAsPath.TrimStart(new[] { '\\' });

                    string trimmedIpAddress = untrimmedIpAddress.Split(new[]{'\\'})[0];

                    backupLocationBrief.SharingOptions.IpAddress = trimmedIpAddress;
                }

            }

            return backupLocationBrief;
        }

        /// <summary>
        /// Flattens a server location; Name and Description are produced by Utilities rather than
        /// copied from stored fields.
        /// </summary>
        private static BackupLocationBrief MapServer(ServerBackupLocation serverBackupLocation,
             bool? isPrimary = null)
        {
            // Missing credentials become empty strings for id, user and password, no Domain is
            // filled for this type, and ConnectedToHost is always a placeholder with an empty
            // HostLabel.
            var result = new BackupLocationBrief
           {
                Id = serverBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(serverBackupLocation), 
                Name = Utilities.FormatBackupLocationName(serverBackupLocation),
                BackupLocationPoolId = serverBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                Priority = serverBackupLocation.Priority,
                LocationType = (int)serverBackupLocation.LocationType,
                CredentialId = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.ID,
                Username = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Password,
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerType = (int)serverBackupLocation.ServerType,
                ControlPort = serverBackupLocation.ControlPort,
                DataPort = serverBackupLocation.DataPort,
                FileTransferControlPort = serverBackupLocation.FileTransferControlPort,
                FileTransferDataPort = serverBackupLocation.FileTransferDataPort,
                SeedingThreshold = serverBackupLocation.SeedingThreshold,
                ConnectedToHost = new HostBrief() { HostLabel = string.Empty }
            };
            
            return result;
        }

        /// <summary>
        /// Flattens a network location the same way as MapServer, but carries the credential's
        /// Domain and the UncPath in place of server address, ports and seeding threshold.
        /// </summary>
        private static BackupLocationBrief MapNetwork(NetworkBackupLocation networkBackupLocation,
             bool? isPrimary = null)
        {
            var result = new BackupLocationBrief
            {
                Id = networkBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(networkBackupLocation),
                Name = Utilities.FormatBackupLocationName(networkBackupLocation),
                BackupLocationPoolId = networkBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                Priority = networkBackupLocation.Priority,
                LocationType = (int)networkBackupLocation.LocationType,
                CredentialId = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.ID,
                Domain = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Domain,
                Username = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Username,
                Password = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Password,
                UncPath = networkBackupLocation.UncPath,
                ConnectedToHost = new HostBrief() { HostLabel = string.Empty }
            };
            
            return result;
        }

        /// <summary>
        /// Rebuilds a local location from its brief; unlike the network and server routines, it
        /// copies Name and TransientOriginalDirectoryForRestore back from the brief.
        /// </summary>
        private static BackupLocation MapToLocal(BackupLocationBrief backupLocationBrief)
        {
            // ConnectedToHost becomes null both when the brief has no host and when the host Id is
            // null or empty; this reverses MapLocal, which turns a missing host into an empty
            // HostBrief.
            var result = new LocalBackupLocation()
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                VolumeSerialNumber = backupLocationBrief.VolumeSerialNumber,
                VolumeName = backupLocationBrief.VolumeName,
                DeviceId = backupLocationBrief.DeviceId,
                Name = backupLocationBrief.Name,
                FileSystem = backupLocationBrief.FileSystem,
                Directory = backupLocationBrief.Directory,
                TransientOriginalDirectoryForRestore = backupLocationBrief.TransientOriginalDirectoryForRestore,
                Size = backupLocationBrief.Size,
                LastUsedDeviceId = backupLocationBrief.LastUsedDeviceId,
                FreeSpace = backupLocationBrief.FreeSpace,
                DriveTypeId = backupLocationBrief.DriveTypeId,
                ConnectedToHost = (backupLocationBrief.ConnectedToHost != null)
                    ? ((string.IsNullOrEmpty(backupLocationBrief.ConnectedToHost.Id))
                        ? (null)
                        : (HostMapper.MapBackupLocationParentHost(backupLocationBrief.ConnectedToHost)))
                    : (null),
                SharedAsPath = (backupLocationBrief.SharingOptions != null ? backupLocationBrief.SharingOptions.ShareAsPath : string.Empty),
                SharedAsCredentials =
                    (backupLocationBrief.SharingOptions != null
                         ? new NetworkCredential(backupLocationBrief.CredentialId ?? string.Empty, backupLocationBrief.SharingOptions.Username ?? string.Empty, backupLocationBrief.SharingOptions.Password ?? string.Empty, backupLocationBrief.SharingOptions.Domain ?? string.Empty)
                         : null)
            };

            return result;
        }

        /// <summary>
        /// Rebuilds a server location; a Credential is always created, with null brief values
        /// replaced by empty strings, and no Domain is passed to it.
        /// </summary>
        private static BackupLocation MapToServer(BackupLocationBrief backupLocationBrief)
        {
            var backupLocation = new ServerBackupLocation()
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential =
                    new UserAccountCredential(backupLocationBrief.CredentialId ?? string.Empty,
                                              backupLocationBrief.Username ?? string.Empty,
                                              backupLocationBrief.Password ?? string.Empty),
                ServerType = (ServerBackupLocationType)backupLocationBrief.ServerType,
                ControlPort = backupLocationBrief.ControlPort,
                DataPort = backupLocationBrief.DataPort,
                FileTransferControlPort = backupLocationBrief.FileTransferControlPort,
                FileTransferDataPort = backupLocationBrief.FileTransferDataPort,
                SeedingThreshold = backupLocationBrief.SeedingThreshold
            };

            // The address is applied through SetServerAddress after the initializer instead of
            // being assigned as a property.
            backupLocation.SetServerAddress(backupLocationBrief.ServerAddress);

            return backupLocation;
        }

        /// <summary>
        /// Rebuilds a network location; a NetworkCredential is always created, with null id, user,
        /// password or domain replaced by empty strings, so the result never holds a null
        /// Credential.
        /// </summary>
        private static BackupLocation MapToNetwork(BackupLocationBrief backupLocationBrief)
        {
            var backupLocation = new NetworkBackupLocation()
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                UncPath = backupLocationBrief.UncPath,
                Credential =
                    new NetworkCredential(backupLocationBrief.CredentialId ?? string.Empty,
                                          backupLocationBrief.Username ?? string.Empty,
                                          backupLocationBrief.Password ?? string.Empty,
                                          backupLocationBrief.Domain ?? string.Empty)
            };

            return backupLocation;
        }
    }
}
