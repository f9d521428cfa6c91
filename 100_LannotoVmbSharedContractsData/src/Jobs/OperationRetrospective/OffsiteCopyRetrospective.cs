/*
 * Holds what an offsite copy job acted on: the host, the user id and name, the VM, the source and
 * target backup locations, the realm, and a master encryption key password stored as a string.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class OffsiteCopyRetrospective : BaseOperationRetrospective
    {
        public HostBase Host { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public VirtualMachineBase VirtualMachine { get; set; }
        public BackupLocation CopiedFromLocation { get; set; }
        public BackupLocation CopiedToLocation { get; set; }
        public Guid RealmId { get; set; }
        public string MasterEncKeyPassword { get; set; }

        public OffsiteCopyRetrospective() : base()
        {
        }
    }
}
