/*
 * Sends retention policy updates to Azure; both methods take the same list of updates.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Azure;

public interface IAzureClientProvider
{
    void SendRetentionPolciesToAzure(List<RetentionPolicyUpdate> retentionPolicyUpdates);

    void SendRetentionPolciesToAzureAsync(List<RetentionPolicyUpdate> retentionPolicyUpdates);
}
