/*
 * Describes a restore: the original and target hosts and VMs, the source backup location, the
 * restored VM's system id and the destination files. These are the same members
 * InstantBootRetrospective declares.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class RestoreRetrospective : BaseOperationRetrospective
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
