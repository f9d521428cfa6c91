/*
 * Combines a caller's token with an optional timer so that Token is cancelled by either one, and
 * Release disposes the sources this object created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff;

/// <summary>
/// A wrapper for CancellationTokens to allow an optional timeout to be applied.
/// </summary>
public sealed class TimedCancellation : Releasable
{
	private readonly CancellationTokenSource _timeoutCancellationSource;
	private readonly CancellationTokenSource _linkedCancellationSource;
	private readonly CancellationToken _originalCancellationToken;

	public readonly CancellationToken Token;

	public TimedCancellation(CancellationToken cancellation, TimeSpan? timeout = null)
	{
		_originalCancellationToken = cancellation;
		if (timeout.HasValue)
		{
			_timeoutCancellationSource = new CancellationTokenSource(timeout.Value);
			_linkedCancellationSource =
				CancellationTokenSource.CreateLinkedTokenSource(cancellation, _timeoutCancellationSource.Token);
			Token = _linkedCancellationSource.Token;
		}
		else
		{
			// Without a timeout no sources are made, so Token is just the caller's token and
			// Release has nothing to dispose.
			Token = cancellation;
		}
	}

	public override void Release()
	{
		// When cancelled, the trace tells a timeout apart from caller cancellation: IsTimeout is
		// true only if the original token was not cancelled.
		if (Token.IsCancellationRequested)
		{
			Tracer.Debug("TimedCancellation breakdown", new Dictionary<string, object>
			{
				{ "OriginalIsCancelled", _originalCancellationToken.IsCancellationRequested },
				{
					"IsTimeout",
					Token.IsCancellationRequested && !_originalCancellationToken.IsCancellationRequested
				},
			}, this, nameof(Release));
		}

		// The null checks cover the case without a timeout, where both sources stay null.
		CoreUtil.PerformMandatoryActions(
			() => { _linkedCancellationSource?.Dispose(); },
			() => { _timeoutCancellationSource?.Dispose(); });
	}
}
