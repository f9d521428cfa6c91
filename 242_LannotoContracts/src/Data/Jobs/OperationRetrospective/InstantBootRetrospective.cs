/*
 * Records instant boot details: original and target hosts, original and restored VMs, the source
 * backup location, the restored VM system id and restore destination files, a list that stays null
 * until assigned.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective {
    using Lannoto.Contracts.Data.Config;
    using System.Collections.Generic;

    public class InstantBootRetrospective : BaseOperationRetrospective {

        public Host OriginalHost { get; set; }
        public Host RestoreToHost { get; set; }
        public VirtualMachine OriginalVirtualMachine { get; set; }
        public VirtualMachine RestoredAsVirtualMachine { get; set; }
        public BackupLocation RestoredFromLocation { get; set; }
        public string RestoredVirtualMachineSystemId { get; set; }
        public List<string> RestoreDestinationFiles { get; set; }

    }
}
