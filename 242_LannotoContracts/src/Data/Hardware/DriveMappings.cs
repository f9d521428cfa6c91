using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.Hardware
{
    /// <summary>
    /// Object which represents drives connected to a machine.
    /// </summary>
    public class DriveMappings
    {
        /// <summary>
        /// The Disk Drive's Lannoto generated unique device ID.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// The full drive names connected to the Disk Drive e.g. C:\ D:\
        /// </summary>
        public List<string> DriveNames { get; set; }

        /// <summary>
        /// Consructor to initialise all properties.
        /// </summary>
        public DriveMappings()
        {
            // DriveNames starts as an empty list rather than null, so callers can add or enumerate
            // names without a null check; a drive with no letters simply keeps an empty list.
            DriveNames = new List<string>();
        }
    }
}
