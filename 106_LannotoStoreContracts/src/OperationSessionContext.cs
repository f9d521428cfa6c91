/*
 * Session context that also holds a mutable operation status; construction passes straight through
 * to SessionContext.
 */
using System.Threading;

namespace Lannoto.Store.Contracts
{
    public class OperationSessionContext : SessionContext
    {
        public GroundLayerOperationStatus OperationStatus;

        public OperationSessionContext(OperationDescriptor sessionDescriptor, CancellationToken userAbortCancellation) : base(sessionDescriptor, userAbortCancellation)
        {
        }
    }
}
