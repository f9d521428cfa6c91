using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Contains details related to a backup location that is stored on a network path (shared folder - not a "Lannoto-" shared network folder on <see cref="LocalBackupLocation"/>).
    /// </summary>
    [DataContract()]
    public class NetworkBackupLocation : BackupLocation
    {
        [DataMember()]
        public NetworkCredential Credential { get; set; }

        [DataMember()]
        public string UncPath { get; set; }

        [DataMember()]
        public long Size { get; set; }

        [DataMember()]
        public long? FreeSpace { get; set; }

        public NetworkBackupLocation()
        {
            LocationType = LocationType.Network;
        }

        public override string ToString()
        {
            return UncPath;
        }

        public override bool IsLannotoShared()
        {
            try
            {
                // A share is treated as this product's own only when it is a UNC path ending in
                // "$" and its last segment starts with "Lannoto-" or "LannotoTemp-". For example,
                // \\srv\Lannoto-01$ matches.
                if (UncPath.StartsWith(@"\\") && UncPath.EndsWith("$"))
                {
                    var lastDir = UncPath.Split('\\').Last();
                    return lastDir.StartsWith("Lannoto-") || lastDir.StartsWith("LannotoTemp-");
                }
            }
            catch
            {
                // A null UncPath throws in StartsWith, and that case returns false here.
                return false;
            }
            return false;
        }

        public object Clone()
        {
            // ID, Size, FreeSpace and LocationType are not copied; the constructor sets the type
            // back to Network.
            return new NetworkBackupLocation()
            {
                Description = Description,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority,
                Credential = (Credential == null) ? null : new NetworkCredential(Credential.ID, Credential.Username, Credential.Password, Credential.Domain),
                UncPath = UncPath
            };
        }
    }
}
