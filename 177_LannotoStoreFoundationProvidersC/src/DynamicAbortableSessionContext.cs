/*
 * Gives a session context that can switch between the global session's cancellation and a private
 * one. The constructor calls SetGlobalCancellation, which copies the global source and token.
 * SetLocalCancellation swaps in the locally owned source so callers can cancel without affecting
 * the global session. Release disposes only that local source.
 */
using System.Threading;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common;

public sealed class DynamicAbortableSessionContext : Releasable, IAbortableSessionContext
{
    private readonly IAbortableSessionContext _globalSessionContext;
    private readonly CancellationTokenSource _localCancellationTokenSource = new();
    private CancellationToken _anyCancellation;
    private CancellationTokenSource _sessionCancellationTokenSource;

    public DynamicAbortableSessionContext(IAbortableSessionContext globalSessionContext)
    {
        _globalSessionContext = globalSessionContext;
        SetGlobalCancellation();
    }

    public CancellationTokenSource SessionAbortCancellationSource
    {
        get { return _sessionCancellationTokenSource; }
    }

    public CancellationToken AnyCancellation
    {
        get { return _anyCancellation; }
    }

    public void SetGlobalCancellation()
    {
        _sessionCancellationTokenSource = _globalSessionContext.SessionAbortCancellationSource;
        // Both values are copied when this runs, so later changes on the global context are not
        // seen until it is called again.
        _anyCancellation = _globalSessionContext.AnyCancellation;
    }

    public void SetLocalCancellation()
    {
        _sessionCancellationTokenSource = _localCancellationTokenSource;
        _anyCancellation = _localCancellationTokenSource.Token;
    }

    public override void Release()
    {
        _localCancellationTokenSource.Dispose();
    }
}
