/*
 * Change check for backup locations that compares only VolumeId and Path, using case-sensitive
 * string equality; credentials, directory and ports are ignored.
 */
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public static class LocationDetailsHelpers
    {
        /// <summary>
        /// Both arguments must be non-null, since their properties are read directly.
        /// </summary>
        public static bool IsChanged(this LocationDetails oldLocationDetails, LocationDetails newLocationDetails)
        {
            if (oldLocationDetails.VolumeId != newLocationDetails.VolumeId)
            {
                return true;
            }

            if (oldLocationDetails.Path != newLocationDetails.Path)
            {
                return true;
            }

            return false;
        }
    }
}
