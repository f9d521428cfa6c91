/*
 * Describes a backup location, including credentials and ports for non-physical types. IsValid
 * checks that the fields its type needs are filled in.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation
{
    public class LocationBrief
    {
        public string Directory { get; set; }

        public string VolumeId { get; set; }

        /// <remarks>
        ///     This is the full path without the directory
        /// </remarks>
        public string Path { get; set; }

        public LocationType LocationType { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool Configured { get; set; }

        public int ControlPort { get; set; }

        public int TransmitPort { get; set; }

        /// <summary>
        /// Non-physical types need both Username and Password non-empty, and every type needs Path.
        /// Directory, VolumeId, Domain and the ports are not checked, so a Physical location with
        /// only Path set passes.
        /// </summary>
        public bool IsValid()
        {
            if (LocationType != LocationType.Physical)
            {
                if (string.IsNullOrEmpty(Username)
                    || string.IsNullOrEmpty(Password))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(Path))
            {
                return false;
            }

            return true;
        }
    }
}
