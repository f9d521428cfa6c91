/*
 * Pairs a session with an abort source of its own, so the session can be cancelled apart from the
 * user. AnyCancellation fires when either the session's user-abort token or
 * SessionAbortCancellationSource is cancelled. Release disposes both sources, and neither token
 * should be used after it.
 */
using System.Threading;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers
{
    public sealed class AbortableSessionContext : Releasable, IAbortableSessionContext
    {
        public readonly SessionContext SessionContext;
        readonly CancellationTokenSource _sessionAbortCancellationSource;
        readonly CancellationTokenSource _linkedCancellationSource;

        public CancellationTokenSource SessionAbortCancellationSource => _sessionAbortCancellationSource;

        public CancellationToken AnyCancellation => _linkedCancellationSource.Token;

        public AbortableSessionContext(SessionContext sessionContext)
        {
            SessionContext = sessionContext;
            _sessionAbortCancellationSource = new CancellationTokenSource();
            // A linked source is cancelled as soon as any of its source tokens is cancelled, so
            // cancelling the session source does not cancel the user's token.
            _linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(sessionContext.UserAbortCancellation,
                                                                                        SessionAbortCancellationSource.Token);
        }

        public override void Release()
        {
            SessionAbortCancellationSource.Dispose();
            _linkedCancellationSource.Dispose();
        }
    }
}
