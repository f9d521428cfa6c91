/*
 * Describes an instant boot: the original and target hosts and VMs, the backup location read from,
 * the restored VM's system id and the list of destination files.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class InstantBootRetrospective : BaseOperationRetrospective
    {
        public HostBase OriginalHost { get; set; }
        public HostBase RestoreToHost { get; set; }
        public VirtualMachine OriginalVirtualMachine { get; set; }
        public VirtualMachine RestoredAsVirtualMachine { get; set; }
        public BackupLocation RestoredFromLocation { get; set; }
        public string RestoredVirtualMachineSystemId { get; set; }
        public System.Collections.Generic.List<string> RestoreDestinationFiles { get; set; }
    }
}
