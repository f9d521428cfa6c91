/*
 * Declares broadcasts of ProgressContainer lists as replace, update or remove, plus a keep-alive
 * for job ids with an out list of missing ids. Each returns a bool.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Interfaces.Activity
{
    public interface IActivityBroadcast
    {
        bool BroadcastReplace(List<ProgressContainer> progressContainers);
        bool BroadcastUpdate(List<ProgressContainer> progressContainers);
        bool BroadcastRemove(List<ProgressContainer> progressContainers);

        bool BroadcastKeepAlive(List<string> jobIds, out List<string> missingJobIds);
    }
}
