/*
 * Lists the products a metric can belong to. Unknown is zero and so is the default value.
 */
namespace Metrics.Hub.Contracts.Services.Data
{
    public enum ProductType
    {
        Unknown = 0,
        /// <summary>
        /// Members after Unknown number upward from one in declaration order, so reordering them
        /// changes their values.
        /// </summary>
        VmBackup,
        PhysicalServerBackup,
        M365TotalBackup,
        EndpointBackup,
        M365PermissionManager,
        Eep,
        OffsiteBackupServer,
        CloudManagementConsole,
        AiRecipientValidation
    }
}
