/*
 * Volume details plus a flag recording whether the volume is backed up.
 */
using Lannoto.WindowsAgent.Contracts.Data.Hardware;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class SavedVolumeDetails : VolumeDetails
    {
        public bool IsBackedUp { get; set; }
    }
}
