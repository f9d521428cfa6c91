/*
 * Describes one partition: its device id, boot and primary flags, type, and disk and partition
 * indexes.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class PartitionDetails
    {
        public string DeviceId;
        public bool Bootable;
        public bool BootPartition;
        public bool PrimaryPartition;
        public string Type;
        public int DiskIndex;
        public int PartitionIndex;
    }
}
