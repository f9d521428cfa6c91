/*
 * Retrospective record of a verification, naming the virtual machine and backup location it used.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
    public class VerificationRetrospective : BaseOperationRetrospective
    {
        #region Properties

        public Config.VirtualMachine VirtualMachine { get; set; }

        public Config.BackupLocation VerificationLocation { get; set; }

        #endregion
    }
}
