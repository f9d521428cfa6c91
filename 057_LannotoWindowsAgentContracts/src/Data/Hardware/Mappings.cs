/*
 * Associates a device id with its drive names and volume names.
 */
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class Mappings
    {
        private string deviceId;
        private List<string> driveNames;
        private List<string> volumeNames;

        /// <summary>
        /// Only driveNames is created here. VolumeNames stays null until it is assigned, so callers
        /// must check it before adding to it.
        /// </summary>
        public Mappings()
        {
            driveNames = new List<string>();
        }

        public string DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public List<string> DriveNames
        {
            get { return driveNames; }
            set { driveNames = value; }
        }

        public List<string> VolumeNames
        {
            get { return volumeNames; }
            set { volumeNames = value; }
        }
    }
}
