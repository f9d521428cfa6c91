/*
 * Decides whether a job may run by running a list of checks and gathering the error messages they
 * return. AllowOperation stores the controller flag and the job in fields under a lock.
 * PerformActions then rebuilds the check list through PopulateActions and runs the checks in order
 * until one returns an error-severity message. For offsite copy jobs on the controller, the one
 * check compares the newest successful backup history entry with the job's operation time and
 * records that entry's version timestamp, which is returned through an out parameter. Any
 * exception thrown while the checks run becomes a single error message carrying host and VM
 * details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Services.OffsiteServer.Library.Providers
{
  internal class AllowedOperationProvider : IAllowedOperationProvider
  {
    private readonly IOffsiteServerProviderFactory providerFactory;

    private Job job;

    /// <summary>
    /// True only when a history manager was supplied; when false, the timezone check passes without
    /// producing a message.
    /// </summary>
    private bool gotBackupData;

    /// <summary>
    /// Reset at the start of every AllowOperation call and written by the timezone check; it
    /// reaches the caller only if the checks finish without an exception.
    /// </summary>
    private DateTime lastSuccessForTimezone;

    /// <summary>
    /// Each entry returns null for a pass, or a message of any severity.
    /// </summary>
    private readonly List<Func<ErrorMessage>> actionsRequired;

    private bool isController;

    private IBackupHistoryManager backupHistoryManager;

    public AllowedOperationProvider(IOffsiteServerProviderFactory providerFactory, ILogProvider logProvider, IBackupHistoryManager backupHistoryManager)
    {
      this.backupHistoryManager = backupHistoryManager;
      this.gotBackupData = backupHistoryManager != null;
      this.providerFactory = providerFactory;
      isController = false;
      actionsRequired = new List<Func<ErrorMessage>>();
      lastSuccessForTimezone = DateTime.MinValue;
    }

    /// <summary>
    /// Checks are added only when the caller is the controller. The list is cleared on each call, so
    /// only the current job's checks run.
    /// </summary>
    private void PopulateActions()
    {
      this.actionsRequired.Clear();
      if (isController == false)
      {
        return;
      }
      // Only OffsiteCopy gets a check. Other job types, and any caller that is not the controller,
      // run nothing and end with an empty message list.
      switch (job.JobType.OperationType)
      {
        case JobOperationType.OffsiteCopy:
          this.actionsRequired.Add(BackupCheckTimezoneProblem);
          break;
        case JobOperationType.CentralRetention:
          break;
      }
    }
    /// <summary>
    /// Every non-null message is kept, warnings included, but only ERR severity returns true, which
    /// stops the remaining checks.
    /// </summary>
    private bool CheckErrorMessage(ErrorMessage errorMessage, List<ErrorMessage> errorMessageList)
    {
      if (errorMessage != null)
      {
        errorMessageList.Add(errorMessage);
        if (errorMessage.Severity == ErrorMessageSeverity.ERR)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true at the first error. Lower-severity messages do not stop the loop, so the "no
    /// issues" trace can still be logged while the list holds warnings.
    /// </summary>
    private bool PerformActions(List<ErrorMessage> errorMessageList)
    {
      PopulateActions();
      foreach (var req in actionsRequired)
      {
        ErrorMessage errorMessage = req();

        if (CheckErrorMessage(errorMessage, errorMessageList))
        {
          return true;
        }
      }
      return false;
    }

    public void AllowOperation(bool pIsController, Job pJob, HostBase pHost, VirtualMachineBase pVirtualMachine, Lannoto.Store.Contracts.VirtualMachineIdentifier pVmEntity, BackupLocation pPrimaryBackupLocation, BackupLocation pSecondaryBackupLocation, Lannoto.Store.Contracts.IStoreQueryOperation pStoreQueryOperation, out List<ErrorMessage> pErrorMessageList, out DateTime pLastSuccessForTimeZone)
    {
      // The job, the controller flag and the timestamp are instance fields that the checks read,
      // so the lock keeps concurrent calls from mixing one job's state with another's.
      lock (this)
      {
        isController = pIsController;
        job = pJob;
        pLastSuccessForTimeZone = DateTime.MinValue;
        this.lastSuccessForTimezone = DateTime.MinValue;

        pErrorMessageList = new List<ErrorMessage>();
        try
        {
          // The provider stays open while the checks run and is disposed afterwards, including
          // when a check throws.
          using (this.providerFactory.GetIDisposableTempFolderProvider(new TraceLogProvider(TraceContext.Current.Source, false), "", ""))
          {
            if (PerformActions(pErrorMessageList))
            {
              Tracer.Warn(@"Finished checks with issues", this);
            }
            else
            {
              Tracer.Info("Finished checks with no issues", this);
            }
          }
          // Skipped when an exception is caught, so on failure the out value stays
          // DateTime.MinValue.
          pLastSuccessForTimeZone = this.lastSuccessForTimezone;
        }
        catch (Exception caught)
        {
          Tracer.Error("Operation not allowed", caught, this);

          // The caught exception is wrapped under code ALTERR_ALLOWED_001, and a missing host is
          // reported as the literal text "null".
          ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_001", caught), pJob.ID, GetErrorType(), ErrorMessageSeverity.ERR);
          errorMessage.HostGuid = (pHost == null) ? "null" : pHost.ID;
          errorMessage.HostName = (pHost == null) ? "null" : pHost.HostName;
          errorMessage.VmGuid = this.job.VirtualMachineSystemId;
          errorMessage.VmName = this.job.VmName;
          errorMessage.Severity = ErrorMessageSeverity.ERR;

          pErrorMessageList.Add(errorMessage);
        }
      }
    }

    public void AllowOperation(bool isController, Job pJob, HostBase host, VirtualMachineBase virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmFolderPath, out List<ErrorMessage> errorMessageList, out DateTime lastSuccessForTimeZone)
    {
      throw new NotSupportedException("Obsolete method");
    }

    /// <summary>
    /// Maps the job type to an error category. For example, both OffsiteCopy and CentralBackup
    /// report as Copy, and any type not listed reports as None.
    /// </summary>
    private ErrorMessageOperationType GetErrorType()
    {
      switch (job.JobType.OperationType)
      {
        case JobOperationType.Backup:
        case JobOperationType.CopyOfBackup:
          return ErrorMessageOperationType.Backup;
        case JobOperationType.OffsiteCopy:
          return ErrorMessageOperationType.Copy;
        case JobOperationType.CentralRetention:
          return ErrorMessageOperationType.Retention;
        case JobOperationType.Restore:
          return ErrorMessageOperationType.Restore;
        case JobOperationType.SelfRetentionDelete:
        case JobOperationType.CentralRetentionSnapshot:
          return ErrorMessageOperationType.Snapshot;
        case JobOperationType.CentralBackup:
          return ErrorMessageOperationType.Copy;
        case JobOperationType.Replication:
          return ErrorMessageOperationType.Replication;
        default:
          return ErrorMessageOperationType.None;
      }
    }
    /// <summary>
    /// Check the timezone of a backup
    /// </summary>
    /// <returns></returns>
    private ErrorMessage BackupCheckTimezoneProblem()
    {
      ErrorMessage errorMessage = null;
      if (!gotBackupData)
      {
        return null;
      }
      try
      {
        // Asks for at most one successful entry; FirstOrDefault gives null when the history is
        // empty.
        BackupHistory backupHistory = backupHistoryManager.GetLatestHistoryEntries(1, Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Successful).FirstOrDefault();
        DateTime localMachineTimeValue = DateTime.MinValue;
        if (job.JobType.OperationType == JobOperationType.OffsiteCopy)
        {
          if (!(job.OperationParameters is OffsiteCopyParameters ocp))
          {
            // The throw is caught below and reported as error ALTERR_ALLOWED_103 together with
            // this method's name.
            throw new ArgumentNullException();
          }
          if (backupHistory != null)
          {
            lastSuccessForTimezone = backupHistory.VersionTimestamp;
          }

          // For any other job type the comparison value stays DateTime.MinValue.
          localMachineTimeValue = job.OperationTime.ToUniversalTime();
        }

        if (backupHistory == null)
        {
          Tracer.Info("Backup history is empty", this);
          return errorMessage;
        }
        // Is backup taken after this run time? If yes then error else continue
        if (DateTime.SpecifyKind(backupHistory.OperationTimestamp, DateTimeKind.Utc).CompareTo(localMachineTimeValue) >= 0)
        {
          errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_205|^|" + backupHistory.OperationTimestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), job.ID, GetErrorType(), ErrorMessageSeverity.ERR);
          errorMessage.Severity = ErrorMessageSeverity.ERR;
          return errorMessage;
        }
      }
      catch (Exception caught)
      {
        // Any failure here, including from the history manager, becomes an ERR message, which
        // stops PerformActions.
        errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_103|^|" + System.Reflection.MethodBase.GetCurrentMethod().Name, caught), job.ID, GetErrorType(), ErrorMessageSeverity.ERR);
        errorMessage.Severity = ErrorMessageSeverity.ERR;
      }
      return errorMessage;
    }
  }
}
