/*
 * Names the VM being verified and the backup location the verification used.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class VerificationRetrospective : BaseOperationRetrospective
    {
        public VirtualMachine VirtualMachine { get; set; }
        public BackupLocation VerificationLocation { get; set; }
    }
}
