/*
 * Records the single error that ends an operation shared across threads, and cancels the
 * operation-wide token source when it does. SetError, SetResetException, ServerAbortedFailureState
 * and ThrowIfError all run under one lock, so the first recorded error wins. A reset exception is
 * the exception, since it overwrites. If the client token is already cancelled and no error
 * exists, any incoming error is turned into a client abort. Warnings go into a concurrent bag
 * without taking the lock.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;

#endregion

namespace Lannoto.Store.Operation.Contracts
{
    public class OperationState
    {
        /// <summary>
        /// Set only through the Exception setter, which keeps this field and the dispatch info in
        /// step.
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// Captured so that ThrowIfError can rethrow with the original stack trace rather than a
        /// new one.
        /// </summary>
        private ExceptionDispatchInfo _exceptionDispatchInfo;
        /// <summary>
        /// Checked only inside SetError, to turn the first error into a client abort.
        /// </summary>
        private readonly CancellationToken clientSideCancellationToken;

        public Exception Exception
        {
            get => _exception;
            private set
            {
                _exception = value;
                _exceptionDispatchInfo = value == null ? null : ExceptionDispatchInfo.Capture(value);
            }
        }

        public OperationStateType Type { get; private set; }

        public CancellationTokenSource CancellationTokenSource { get; private set; }
        public CancellationToken CancellationToken => CancellationTokenSource.Token;

        private readonly object setErrorMutex = new object();
        private readonly ConcurrentBag<ErrorInfo> warnings = new ConcurrentBag<ErrorInfo>();

        public OperationState(CancellationTokenSource wholeOperationCancellationToken, CancellationToken clientCancellationToken)
        {
            Type = OperationStateType.NoFailure;
            CancellationTokenSource = wholeOperationCancellationToken;
            clientSideCancellationToken = clientCancellationToken;
        }

        #region Set Error

        /// <summary>
        /// Returns the exception that is recorded after the call, which can be an earlier one
        /// rather than ex. Example: the client token is cancelled, no error exists, and
        /// SetError(io, LocalFailure) is called. Type becomes ClientAbort, Exception becomes an
        /// OperationCanceledException "ABORT", and that is returned. The token source is not
        /// cancelled on that branch. Once any exception is stored, later calls skip the
        /// cancellation branch. They are ignored unless overwrite is true.
        /// </summary>
        private Exception SetError(Exception ex, OperationStateType type, bool overwrite)
        {
            lock (setErrorMutex)
            {
                if (Exception == null && clientSideCancellationToken.IsCancellationRequested)
                {
                    Tracer.Info($"Ignoring set error {type} due to cancellation: {ex?.GetType().FullName} {ex?.Message}", this);
                    Type = OperationStateType.ClientAbort;
                    Exception = new OperationCanceledException("ABORT");
                }
                else if (overwrite || Exception == null)
                {
                    Tracer.Warn($"Setting error {type} (overwrite={overwrite})", ex, this);

                    Type = type;
                    Exception = ex;
                    // Cancelling the shared source signals every holder of CancellationToken. This
                    // happens only when an error is actually stored.
                    CancellationTokenSource.Cancel();
                }
                else
                {
                    Tracer.Info($"Ignoring set error {type} due to being already set: {ex?.GetType().FullName} {ex?.Message}", this);
                }

                return Exception;
            }
        }

        /// <summary>
        /// Non-overwriting: a later error never replaces an earlier one.
        /// </summary>
        public Exception SetError(Exception ex, OperationStateType type) => SetError(ex, type, false);

        /// <summary>
        /// Overwriting: replaces whatever error or abort is already recorded, and cancels again.
        /// </summary>
        public Exception SetResetException(ResetException ex, OperationStateType type) => SetError(ex, type, true);

        /// <summary>
        /// Does nothing when no error is recorded. Taking the lock keeps the check consistent with
        /// a concurrent SetError.
        /// </summary>
        public void ThrowIfError()
        {
            lock (setErrorMutex)
            {
                if (_exceptionDispatchInfo != null)
                {
                    _exceptionDispatchInfo.Throw();
                }
                else if (_exception != null)
                {
                    throw _exception;
                }
            }
        }

        #endregion

        /// <summary>
        /// Records a server abort only when no error exists yet, and returns whether it did. Unlike
        /// SetError, it does not look at the client token.
        /// </summary>
        public bool ServerAbortedFailureState()
        {
            lock (setErrorMutex)
            {
                if (Exception == null)
                {
                    Type = OperationStateType.ServerAbort;
                    Exception = new ServerAbortException();
                    CancellationTokenSource.Cancel();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Reads Type without the lock, so the result may already be stale while another thread
        /// sets an error.
        /// </summary>
        public bool IsAborted() => Type == OperationStateType.ServerAbort || Type == OperationStateType.ClientAbort;

        /// <summary>
        /// Every known failure or abort maps to Fail. Any value outside the five enum members
        /// throws NotSupportedException.
        /// </summary>
        public static GroundLayerOperationStatus ToGroundLayerOperationStatus(OperationStateType operationState)
        {
            switch (operationState)
            {
                case OperationStateType.NoFailure:
                    return GroundLayerOperationStatus.Success;

                case OperationStateType.ServerFailure:
                case OperationStateType.LocalFailure:
                case OperationStateType.ServerAbort:
                case OperationStateType.ClientAbort:
                    return GroundLayerOperationStatus.Fail;

                default:
                    throw new NotSupportedException($"Operation State {operationState} is unknown");
            }
        }

        /// <summary>
        /// Each read copies the bag into a new array. ConcurrentBag gives no ordering, so warnings
        /// may not come back in the order they were added.
        /// </summary>
        public System.Collections.Generic.IList<ErrorInfo> Warnings => warnings.ToArray();

        public void AddWarning(ErrorInfo warning)
        {
            if (warning == null)
                throw new System.ArgumentNullException(nameof(warning));
            warnings.Add(warning);
        }
    }
}
