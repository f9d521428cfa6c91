/*
 * Lists the times of an entity's successful milestone backups in a given order, with a limit
 * defaulting to -1.
 */
using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts.Data.Enums;

namespace Lannoto.Store.Contracts
{
    public interface IBackupHistoryProvider
    {
        IEnumerable<DateTime> GetAllSuccessfulMilestones(EntityIdentifier entity, Order order,int limit = -1);
    }
}
