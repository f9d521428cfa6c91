/*
 * Records an offsite copy: host, user id and name, VM, the source and destination backup
 * locations, and the realm id.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective {
    using Lannoto.Contracts.Data.Config;
    using System;

    public class OffsiteCopyRetrospective : BaseOperationRetrospective {

        public Host Host { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public VirtualMachine VirtualMachine { get; set; }
        public BackupLocation CopiedFromLocation { get; set; }
        public BackupLocation CopiedToLocation { get; set; }
        public Guid RealmId { get; set; }
    }
}
