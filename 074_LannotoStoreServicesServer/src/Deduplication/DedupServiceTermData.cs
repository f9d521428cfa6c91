/*
 * Pairs an operation's data with a wrapped deduplication service component and passes both
 * unchanged to the OpServiceTermData base.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Operations;

namespace Lannoto.Store.Services.Server.Deduplication
{
    public sealed class DedupServiceTermData : OpServiceTermData<IDeduplicationService>
    {
        public DedupServiceTermData(OperationData operationData, IComponentWrapper<IDeduplicationService> coreWrapper)
            : base(operationData, coreWrapper) { }
    }
}
