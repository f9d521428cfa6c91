/*
 * Describes an offsite restore: the user id and name, the original and target hosts and VMs, and
 * the backup location restored from.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class OffsiteRestoreRetrospective : BaseOperationRetrospective
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public HostBase OriginalHost { get; set; }
        public HostBase RestoreToHost { get; set; }
        public VirtualMachine OriginalVirtualMachine { get; set; }
        public VirtualMachine RestoredAsVirtualMachine { get; set; }
        public BackupLocation RestoredFromLocation { get; set; }

        public OffsiteRestoreRetrospective() : base()
        {
        }
    }
}
