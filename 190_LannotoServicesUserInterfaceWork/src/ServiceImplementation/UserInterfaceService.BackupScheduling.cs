/*
 * Reads and writes backup schedules for the user interface through the agent service. Each method
 * wraps its agent calls in ServiceExecute with the session token and checks the wrapper result,
 * then in most cases the agent's own result. It converts agent types with BackupScheduleMapper or
 * MappersHelper. GetSchedules returns early when the entitlement manager reports a product
 * lockout, and InsertUpdateSchedule looks for an equivalent existing schedule before it upserts
 * one.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Lannoto.Services.Agent.Interface;
using static Lannoto.Services.Agent.Interface.AgentService;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation;

public partial class UserInterfaceService
{
    /// <summary>
    /// Only the wrapper result gates the return. schedulesResult is attached to the mapped
    /// schedule, so the caller reads the agent's status from it.
    /// </summary>
    public ServiceReturn<BackupScheduleItemBrief> GetBackupSchedule(string id)
    {
        ServiceReturn schedulesResult = null;
        BackupSchedule backupSchedule = null;
        Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            schedulesResult = serviceProxy.ConfigGetBackupSchedule(Session.Instance.SessionToken, id, ref backupSchedule, ref subscriptions, false);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<BackupScheduleItemBrief>(null, serviceReturn);
        }

        return new ServiceReturn<BackupScheduleItemBrief>(BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider), schedulesResult);
    }

    public ServiceReturn<List<BackupSubscriberBrief>> GetSchedulesSubscribers(string id)
    {
        ServiceReturn schedulesResult = null;
        IEnumerable<VirtualMachineBase> virtualMachines = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            schedulesResult = serviceProxy.ConfigGetSubscribers(Session.Instance.SessionToken, id, ref virtualMachines);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<List<BackupSubscriberBrief>>(null, serviceReturn);
        }
        if (schedulesResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<List<BackupSubscriberBrief>>(null, schedulesResult);
        }

        // The ToList result is fully mapped here, so the caller gets a materialised list.
        return new ServiceReturn<List<BackupSubscriberBrief>>(MappersHelper.MapBackupSubscribers(virtualMachines).ToList(), schedulesResult);
    }

    public ServiceReturn<IEnumerable<BackupScheduleItemBrief>> GetSchedules(bool enabledOnly)
    {
        // During lockout no agent call is made. The caller gets an empty list, not null, together
        // with the locked message.
        if (Session.Instance.EntitlementManager.ProductLockout)
        {
            return new ServiceReturn<IEnumerable<BackupScheduleItemBrief>>(new List<BackupScheduleItemBrief>(), ServiceHelpers.GetLockedMessage());
        }

        ServiceReturn schedulesResult = null;
        IEnumerable<BackupSchedule> backupScheduleList = null;
        Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            schedulesResult = serviceProxy.ConfigGetSchedules(Session.Instance.SessionToken, enabledOnly, JobOperationType.Backup, ref backupScheduleList, ref subscriptions, true);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupScheduleItemBrief>>(null, serviceReturn);
        }
        if (schedulesResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupScheduleItemBrief>>(null, schedulesResult);
        }

        // Select is lazy: BackupScheduleMapper.Map runs each time the caller enumerates the
        // result, and it uses the captured subscriptions dictionary.
        return new ServiceReturn<IEnumerable<BackupScheduleItemBrief>>(backupScheduleList.Select(backupSchedule => BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider)), schedulesResult);
    }

    public ServiceReturn InsertUpdateSchedule(BackupScheduleItemBrief backupSchedule)
    {
        ServiceReturn existsResult = null;
        // The schedule is mapped once. Its single element is used for the existence check, and the
        // whole one-item list is used for the upsert.
        List<BackupSchedule> mappedBackupSchedules = new List<BackupSchedule>() { BackupScheduleMapper.Map(backupSchedule) };
        string existingScheduleId = null;
        ServiceReturn result = null;
        IEnumerable<string> scheduleIds = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            existsResult = serviceProxy.ConfigBackupScheduleExists(Session.Instance.SessionToken, mappedBackupSchedules.First(), ref existingScheduleId);
            // A null existence result counts as success. The upsert runs only when no existing id
            // came back, so a duplicate schedule is silently left unwritten and the wrapper result
            // is returned.
            if (existsResult == null || existsResult.ReturnResult == ServiceReturnResult.Success)
            {
                if (string.IsNullOrEmpty(existingScheduleId))
                {
                    result = serviceProxy.ConfigUpsertBackupSchedules(Session.Instance.SessionToken, mappedBackupSchedules, ref scheduleIds);
                }
            }
        });

        // Results are reported by priority: an upsert failure first, then an existence-check
        // failure, and otherwise the wrapper result.
        if (result != null && result.ReturnResult != ServiceReturnResult.Success)
        {
            return result;
        }
        if (existsResult != null && existsResult.ReturnResult != ServiceReturnResult.Success)
        {
            return existsResult;
        }
        return serviceReturn;
    }
}
