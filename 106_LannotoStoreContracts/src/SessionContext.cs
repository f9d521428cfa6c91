/*
 * Pairs the operation descriptor of a session with the cancellation token that signals a user
 * abort; both are fixed at construction.
 */
using System.Threading;

using Lannoto.Common.Tracing.Formatters;



namespace Lannoto.Store.Contracts
{
    public class SessionContext
    {

        public readonly OperationDescriptor SessionDescriptor;

        public readonly CancellationToken UserAbortCancellation;

        public SessionContext(OperationDescriptor sessionDescriptor, CancellationToken userAbortCancellation)
        {
            this.SessionDescriptor = sessionDescriptor;
            this.UserAbortCancellation = userAbortCancellation;
        }
    }
}
