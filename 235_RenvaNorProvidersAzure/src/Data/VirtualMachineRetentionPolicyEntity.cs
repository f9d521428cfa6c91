/*
 * Row shape for the retention policies table, holding one retention period in days per virtual
 * machine.
 */
namespace RenvaNor.Providers.Azure.Data
{
    using Microsoft.Azure.Cosmos.Table;

    public class VirtualMachineRetentionPolicyEntity : TableEntity
    {
        public VirtualMachineRetentionPolicyEntity()
        {

        }

        /// <summary>
        /// The same identifier is used as both keys, so each VM has a single row and an
        /// InsertOrReplace overwrites it.
        /// </summary>
        public VirtualMachineRetentionPolicyEntity(string cloudVirtualMachineIdentifier)
        {
            PartitionKey = cloudVirtualMachineIdentifier;
            RowKey = cloudVirtualMachineIdentifier;

        }

        #region Properties

        public string CustomerId { get; set; }

        public string ClusterId { get; set; }

        public string VirtualMachineSystemId { get; set; }

        public int RetentionDays { get; set; }

        #endregion //Properties
    }
}
