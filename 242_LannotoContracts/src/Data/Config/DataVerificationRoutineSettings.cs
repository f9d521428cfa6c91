/*
 * Plain settings pair, not a data contract: verification days and an all-VMs flag.
 */
namespace Lannoto.Contracts.Data.Config
{
    public class DataVerificationRoutineSettings
    {
        public int DataVerificationDays { get; set; }
        public bool AllVirtualMachinesEnabled { get; set; }
    }
}
