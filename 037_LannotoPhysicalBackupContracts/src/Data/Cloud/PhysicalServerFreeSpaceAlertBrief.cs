/*
 * Free and total drive space for one location, identified by its id and name, for a free space
 * alert.
 */
using Lannoto.WindowsAgent.Contracts;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class PhysicalServerFreeSpaceAlertBrief
    {
        public long FreeDriveSpace { get; set; }
        public long TotalDriveSpace { get; set; }
        public string LocationId { get; set; }
        public string LocationName { get; set; }
    }
}
