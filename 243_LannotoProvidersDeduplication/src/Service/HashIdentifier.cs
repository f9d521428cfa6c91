using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Providers.Deduplication.Service
{
    /// <summary>
    /// Identifies one hash database's storage location. Equality, the hash code and the ToString id
    /// all ignore RealmIdByte, ProductVersion and LastSerializationDate.
    /// </summary>
    [DataContract]
    public class HashIdentifier
    {
        /// <summary>
        /// Type of location (e.g cloud, primary location..)
        /// </summary>
        [DataMember] public readonly LocationType LocationType;

        /// <summary>
        /// The full directory path of the real (mounted) location (e.g if Primary Location, it will be full directory path of that PL)
        /// </summary>
        [DataMember] public readonly string LocalLocationDirectory;

        /// <summary>
        /// Volume serial number of the drive where the location drive resides on.
        /// </summary>
        [DataMember] public readonly string LocalLocationVolumeSerialNumber;

        /// <summary>
        /// The UNC format of the location (e.g if location is cloud, will be blank)
        /// </summary>
        [DataMember] public readonly string NetworkLocationUncPath;

        /// <summary>
        /// Server location's address (e.g if cloud is part of the same location type.. will be URL of cloud
        /// </summary>
        [DataMember] public readonly string ServerLocationAddress;

        /// <summary>
        /// Username for server location (e.g in case of SFTP)
        /// </summary>
        [DataMember] public readonly string ServerLocationUsername;

        /// <summary>
        /// Boolean to identify if this is the primary location or not.
        /// </summary>
        [DataMember] public readonly bool IsPrimaryLocation;

        /// <summary>
        /// identifier for this Location and LocationId.
        /// </summary>
        [DataMember] public readonly Guid RealmIdGuid;

        /// <summary>
        /// The realm id.
        /// </summary>
        [DataMember] public readonly byte RealmIdByte;

        /// <summary>
        /// The lannoto product version this hashdb was created with
        /// </summary>
        [DataMember] public readonly string ProductVersion;

        /// <summary>
        /// Can be set after construction and is not part of the identity.
        /// </summary>
        [DataMember] public DateTime LastSerializationDate { get; set; }


        public HashIdentifier()
        {
        }

        /// <summary>
        /// Hash identifier constructor uses the related properties to ensure a unique id for each hashDb
        /// </summary>
        public HashIdentifier(LocationType locationType,
            string localLocationDirectory, string localLocationVolumeSerialNumber, string networkLocationUncPath,
            string serverLocationAddress, string serverLocationUsername, bool isPrimaryLocation,
            Guid realmIdGuid, byte realmIdByte, string productVersion) : this()
        {
            LocationType = locationType;
            LocalLocationDirectory = localLocationDirectory;
            LocalLocationVolumeSerialNumber = localLocationVolumeSerialNumber;
            NetworkLocationUncPath = networkLocationUncPath;
            ServerLocationAddress = serverLocationAddress;
            ServerLocationUsername = serverLocationUsername;
            IsPrimaryLocation = isPrimaryLocation;
            RealmIdGuid = realmIdGuid;
            RealmIdByte = realmIdByte;
            ProductVersion = productVersion;
        }

        /// <summary>
        /// Same as the identity constructor, but also sets LastSerializationDate.
        /// </summary>
        public HashIdentifier(LocationType locationType,
            string localLocationDirectory, string localLocationVolumeSerialNumber, string networkLocationUncPath,
            string serverLocationAddress, string serverLocationUsername, bool isPrimaryLocation,
            Guid realmIdGuid, byte realmIdByte, string productVersion, DateTime lastSerialzationDate)
            : this(locationType, localLocationDirectory, localLocationVolumeSerialNumber, networkLocationUncPath,
                serverLocationAddress, serverLocationUsername, isPrimaryLocation, realmIdGuid, realmIdByte,
                productVersion)
        {
            LastSerializationDate = lastSerialzationDate;
        }

        /// <summary>
        /// Returns an MD5 hex id built from the identity fields. Changing which fields are written,
        /// their order or their encoding changes every id it produces.
        /// </summary>
        public override string ToString()
        {
            using (MD5 md5Hash = MD5.Create())
            {
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // Written as a 2-byte short.
                    writer.Write((short) LocationType);
                    writer.Write(IsPrimaryLocation);
                    // Null is written as an empty string, so null and empty produce the same id.
                    // BinaryWriter.Write(string) throws on null.
                    writer.Write(!string.IsNullOrEmpty(LocalLocationVolumeSerialNumber)
                        ? LocalLocationVolumeSerialNumber
                        : string.Empty);
                    writer.Write(!string.IsNullOrEmpty(LocalLocationDirectory)
                        ? LocalLocationDirectory
                        : string.Empty);
                    writer.Write(!string.IsNullOrEmpty(NetworkLocationUncPath)
                        ? NetworkLocationUncPath
                        : string.Empty);
                    writer.Write(!string.IsNullOrEmpty(ServerLocationAddress)
                        ? ServerLocationAddress
                        : string.Empty);
                    writer.Write(!string.IsNullOrEmpty(ServerLocationUsername)
                        ? ServerLocationUsername
                        : string.Empty);
                    // Written as GUID text, not as the 16 raw bytes.
                    writer.Write(RealmIdGuid.ToString());

                    byte[] data = md5Hash.ComputeHash(ms.GetBuffer());

                    return Checksums.HexStr(data);
                }
            }
        }

        /// <summary>
        /// Only objects of exactly the same runtime type can be equal, so a subclass never equals a
        /// base instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((HashIdentifier) obj);
        }

        /// <summary>
        /// Compares the same fields that GetHashCode combines, which keeps equal objects on equal
        /// hash codes. Strings are compared ordinally, so null differs from empty here.
        /// </summary>
        protected bool Equals(HashIdentifier other)
        {
            return string.Equals(LocalLocationDirectory, other.LocalLocationDirectory) &&
                   string.Equals(LocalLocationVolumeSerialNumber, other.LocalLocationVolumeSerialNumber) &&
                   string.Equals(NetworkLocationUncPath, other.NetworkLocationUncPath) &&
                   string.Equals(ServerLocationAddress, other.ServerLocationAddress) &&
                   string.Equals(ServerLocationUsername, other.ServerLocationUsername) &&
                   IsPrimaryLocation == other.IsPrimaryLocation && LocationType == other.LocationType &&
                   RealmIdGuid.Equals(other.RealmIdGuid);
        }

        /// <summary>
        /// Combines the fields with multiplier 397. unchecked lets the product wrap on overflow
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings add 0 to the hash.
                var hashCode = (LocalLocationDirectory != null ? LocalLocationDirectory.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^
                           (LocalLocationVolumeSerialNumber != null ? LocalLocationVolumeSerialNumber.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (NetworkLocationUncPath != null ? NetworkLocationUncPath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ServerLocationAddress != null ? ServerLocationAddress.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ServerLocationUsername != null ? ServerLocationUsername.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IsPrimaryLocation.GetHashCode();
                hashCode = (hashCode * 397) ^ (int) LocationType;
                hashCode = (hashCode * 397) ^ RealmIdGuid.GetHashCode();
                return hashCode;
            }
        }
    }
}
