/*
 * Declares a callback signature that decides whether an operation on a virtual machine may
 * proceed.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.Controllers.Common.Contracts
{
    /// <summary>
    /// The out parameters return an error message and a last successful backup time.
    /// </summary>
    public delegate bool AllowOperationDelegate(Host host, VirtualMachine virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmBackupFolderPath, out ErrorMessage mainErrorMessage, out System.DateTime lastSuccesfulBackupForTimezone);
}
