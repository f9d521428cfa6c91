/*
 * Exposes a session's abort token source together with a token for any cancellation.
 */
using System.Threading;

namespace Lannoto.Store.Contracts
{
    public interface IAbortableSessionContext
    {
        CancellationTokenSource SessionAbortCancellationSource { get; }
        CancellationToken AnyCancellation { get; }
    }
}
