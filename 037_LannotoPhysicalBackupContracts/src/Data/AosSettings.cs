/*
 * Holds offsite-server settings and compares them with a newer copy; each comparison treats this
 * instance as the old state and the argument as the new one.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class AosSettings
    {
        public AosSettings()
        {
            RetentionDays = 5;
            AosLocationDetails = new OffsiteServerLocationDetails();
        }
        public OffsiteServerLocationDetails AosLocationDetails { get; set; }

        public bool AosEnabled { get; set; }

        public bool AosRetention { get; set; }

        public int RetentionDays { get; set; }

        /// <summary>
        /// Only Username and ServerAddress are compared, case-sensitively, so a changed port,
        /// password or installation id on its own returns false.
        /// </summary>
        public bool IsAosLocationChanged(AosSettings newAosSettings)
        {
            if (AosLocationDetails.Username != newAosSettings.AosLocationDetails.Username)
            {
                return true;
            }

            if (AosLocationDetails.ServerAddress != newAosSettings.AosLocationDetails.ServerAddress)
            {
                return true;
            }

            return false;
        }

        public bool IsAosEnabledSettingChanged(AosSettings newAosSettings)
        {
            if (AosEnabled != newAosSettings.AosEnabled)
            {
                return true;
            }

            return false;
        }

        public string GetAosFullServerAddressAndUsername()
        {
            // Joins installation id, control port, transmit port and username with colons, e.g. id
            // "a1", default ports and user "bob" give "a1:35116:35117:bob".
            return AosLocationDetails.AosInstallationId + ":" +
                $"{AosLocationDetails.ControlPort}:" +
                $"{AosLocationDetails.TransmitPort}:" +
                AosLocationDetails.Username;
        }
    }
}
