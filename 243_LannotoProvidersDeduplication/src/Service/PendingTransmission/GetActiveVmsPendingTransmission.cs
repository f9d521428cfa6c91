/*
 * Extends the base pending state with a list of string pairs for the active VMs result.
 */
using Lannoto.Contracts.Data.DataStructures;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class GetActiveVmsPendingTransmission : PendingTransmission
    {
        public IList<LannotoTuple<string, string>> ActiveVms;
    }
}
