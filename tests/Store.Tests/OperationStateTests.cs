/*
 * Checks how OperationState records a failure. The first error is kept and later ones are ignored.
 * Setting an error cancels the operation's token source, and the failure type maps to a
 * ground-layer status. An error that arrives after the client's token was already cancelled is
 * recorded as a client abort.
 */
using System;
using System.Threading;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts;
using Xunit;

namespace Store.Tests
{
    public class OperationStateTests
    {
        [Fact]
        public void FirstErrorWinsCancelsTheOperationAndMapsToFail()
        {
            var operation = new CancellationTokenSource();
            var state = new OperationState(operation, CancellationToken.None);
            var first = new InvalidOperationException("first");

            // SetError returns the error now in effect, here the one just given.
            Assert.Same(first, state.SetError(first, OperationStateType.ServerFailure));
            // A second error is ignored: the first is returned and the type stays ServerFailure.
            Assert.Same(first, state.SetError(new Exception("second"), OperationStateType.LocalFailure));
            Assert.Equal(OperationStateType.ServerFailure, state.Type);
            // Recording the first error cancelled the operation's source.
            Assert.True(operation.IsCancellationRequested);
            Assert.Equal(GroundLayerOperationStatus.Fail, OperationState.ToGroundLayerOperationStatus(state.Type));
            // ThrowIfError rethrows the kept error, with its original type.
            Assert.Throws<InvalidOperationException>(() => state.ThrowIfError());
        }

        [Fact]
        public void AnErrorAfterTheClientCancelledIsAClientAbort()
        {
            var client = new CancellationTokenSource();
            // The client token is cancelled before any error occurs.
            client.Cancel();
            var state = new OperationState(new CancellationTokenSource(), client.Token);

            // Although the type given is ServerFailure, the already cancelled client token decides
            // it.
            state.SetError(new Exception("late"), OperationStateType.ServerFailure);

            Assert.Equal(OperationStateType.ClientAbort, state.Type);
            Assert.True(state.IsAborted());
        }
    }
}
