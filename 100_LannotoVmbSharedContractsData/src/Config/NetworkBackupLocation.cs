/*
 * A backup location on a network share addressed by a UNC path. It carries its own credential and
 * size figures, and can tell whether the path points at one of the product's own hidden shares.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class NetworkBackupLocation : BackupLocation
    {
        [DataMember]
        public NetworkCredential Credential { get; set; }

        [DataMember]
        public string UncPath { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public long? FreeSpace { get; set; }

        public NetworkBackupLocation()
        {
            LocationType = LocationType.Network;
        }

        public override string ToString()
        {
            return UncPath;
        }

        /// <summary>
        /// True only for a path starting with two backslashes and ending in '$' whose last segment
        /// has one of the listed prefixes. For example, a share segment "Lannoto-abc$" matches. A
        /// null UncPath throws inside the try, and the catch turns that into false.
        /// </summary>
        public override bool IsLannotoShared()
        {
            try
            {
                if (UncPath.StartsWith("\\\\") && UncPath.EndsWith("$"))
                {
                    var dir = UncPath.Split(new[] { '\\' }).Last();

                    return dir.StartsWith("Lannoto-")
                        || dir.StartsWith("LannotoTemp-")
                        || dir.StartsWith("Vellarel-")
                        || dir.StartsWith("VellarelTemp-");
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
    }
}
