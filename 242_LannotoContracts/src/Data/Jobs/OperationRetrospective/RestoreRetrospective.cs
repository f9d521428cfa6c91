using System.Collections.Generic;

namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
    /// <summary>
    /// Record of a completed restore. It carries no DataContract attribute, so it is not a
    /// serialised contract in its own right.
    /// </summary>
    public class RestoreRetrospective : BaseOperationRetrospective
    {
        #region Properties

        /// <summary>
        /// Host details object from when the backup was taken
        /// </summary>
        public Config.Host OriginalHost { get; set; }

        /// <summary>
        /// Host details object for the Host we are restoring TO
        /// </summary>
        public Config.Host RestoreToHost { get; set; }

        /// <summary>
        /// Virtual Machine details object from when the backup was taken
        /// </summary>
        public Config.VirtualMachine OriginalVirtualMachine { get; set; }

        /// <summary>
        /// Configured Virtual Machine details object from this restore
        /// </summary>
        public Config.VirtualMachine RestoredAsVirtualMachine { get; set; }

        /// <summary>
        /// Backup Location details object from when the backup was taken
        /// </summary>
        public Config.BackupLocation RestoredFromLocation { get; set; }

        /// <summary>
        /// ID of the VM we have just restored
        /// </summary>
        public string RestoredVirtualMachineSystemId { get; set; }
        /// <summary>
        /// Files we have restored and their paths
        /// </summary>
        public List<string> RestoreDestinationFiles { get; set; }

        #endregion
    }
}
