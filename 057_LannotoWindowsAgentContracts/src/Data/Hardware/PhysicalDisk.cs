/*
 * Describes one physical disk and keeps every property as a string, numeric ones such as size,
 * index and bytes per sector included.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class PhysicalDisk
    {
        public string Model { get; set; }
        public string MediaType { get; set; }
        public string DeviceId { get; set; }
        public string Interface { get; set; }
        public string Signature { get; set; }
        public string Size { get; set; }
        public string Index { get; set; }
        public string BytesPerSector { get; set; }
        public string PName { get; set; }
        public string PSerial { get; set; }
        public string Pnpid { get; set; }
        public string PModel { get; set; }
        public string PType { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// The three SCSI address parts default to "0", while ScsiTargetId starts null.
        /// </summary>
        public string ScsiBus { get; set; } = "0";
        public string ScsiLun { get; set; } = "0";
        public string ScsiPort { get; set; } = "0";
        public string ScsiTargetId { get; set; }
    }
}
