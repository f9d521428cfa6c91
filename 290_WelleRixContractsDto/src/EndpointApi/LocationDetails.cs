/*
 * Backup location settings: directory, volume, path and location type, then domain, username and
 * password, a configured flag, and control and transmit ports. Unlike its neighbours it carries no
 * data contract attributes.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    public class LocationDetails
    {
        public string Directory { get; set; }
        public string VolumeId { get; set; }
        public string Path { get; set; }
        public BackupLocationType LocationType { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Configured { get; set; }
        public int ControlPort { get; set; }
        public int TransmitPort { get; set; }
    }
}
