/*
 * Creates kill list services for a dedup service at given addresses and port, with job, token and
 * realm; Release hands one back.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList
{
    public interface IKillListServiceFactory
    {
        IKillListService CreateKillListService(string dedupServiceId, string addresses, int port, string jobId, string authenticationToken, Guid realmId, IConfigurationProvider cfg, ILogProvider logProvider = null);
        void Release(IKillListService killListService);
    }
}
