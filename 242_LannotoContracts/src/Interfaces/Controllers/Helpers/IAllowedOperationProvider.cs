/*
 * Declares a check over a job together with its host, virtual machine and primary and secondary
 * backup locations. The check returns nothing directly: its results come back only through two out
 * parameters, a list of error messages and a DateTime, so callers read both after each call.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IAllowedOperationProvider
    {
        void AllowOperation(bool isController, Job pJob, HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out List<ErrorMessage> errorMessageList, out DateTime lastSuccessForTimeZone);
        /// <summary>
        /// Marked obsolete, so callers get a compiler warning. This overload takes a folder path
        /// string in place of the store query operation and the virtual machine identifier.
        /// </summary>
        [Obsolete] // Use overload that takes IStoreQueryOperation instead.
        void AllowOperation(bool isController, Job pJob, HostBase host, VirtualMachineBase virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmFolderPath, out List<ErrorMessage> errorMessageList, out DateTime lastSuccessForTimeZone);
    }
}
