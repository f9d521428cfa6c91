/*
 * Extension helpers that wait for a task with a timeout, given in milliseconds or as a TimeSpan,
 * and a cancellation token, either asynchronously or by blocking. The blocking Wait methods and
 * the TimeSpan overloads all route into the two WaitAsync methods that take milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Lannoto.Providers.CoreStuff
{
	public static class TaskUtilities
	{
		public static Task<TResult> WaitAsync<TResult>(this Task<TResult> task, int timeoutMillis,
			CancellationToken cancellationToken)
		{
			// A finished task is returned as is, even when the token is already cancelled or the
			// timeout is 0, because the checks run in this order.
			if (task.IsCompleted)
			{
				return task;
			}

			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled<TResult>(cancellationToken);
			}

			// A zero timeout on an unfinished task fails at once with a TimeoutException.
			if (timeoutMillis == 0)
			{
				return Task.FromException<TResult>(new TimeoutException());
			}

			CancellationPromise<TResult> promise = new CancellationPromise<TResult>(task, timeoutMillis, cancellationToken);
			// The promise is disposed once its task finishes, whatever the outcome.
			promise.Task.ContinueWith(_ => promise.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
			return promise.Task;
		}

		public static Task<TResult> WaitAsync<TResult>(this Task<TResult> task, TimeSpan timeout,
			CancellationToken cancellationToken)
		{
			return WaitAsync(task, CoreUtil.TimeSpanToMilliseconds(timeout), cancellationToken);
		}

		public static Task WaitAsync(this Task task, int timeoutMillis, CancellationToken cancellationToken)
		{
			if (task.IsCompleted)
			{
				return task;
			}

			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled(cancellationToken);
			}

			if (timeoutMillis == 0)
			{
				return Task.FromException(new TimeoutException());
			}

			// The untyped task is wrapped in a promise over object, and that promise's task is
			// returned as a plain Task.
			CancellationPromise<object> promise = new CancellationPromise<object>(task, timeoutMillis, cancellationToken);
			promise.Task.ContinueWith(_ => promise.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
			return promise.Task;
		}

		public static Task WaitAsync(this Task task, TimeSpan timeout, CancellationToken cancellationToken)
		{
			return WaitAsync(task, CoreUtil.TimeSpanToMilliseconds(timeout), cancellationToken);
		}

		public static TResult Wait<TResult>(Task<TResult> task, int timeoutMillis,
			CancellationToken cancellationToken)
		{
			// GetResult blocks the caller and rethrows the task's exception directly, not wrapped
			// in an AggregateException.
			return WaitAsync(task, timeoutMillis, cancellationToken).GetAwaiter().GetResult();
		}

		public static TResult Wait<TResult>(Task<TResult> task, TimeSpan timeout,
			CancellationToken cancellationToken)
		{
			return Wait(task, CoreUtil.TimeSpanToMilliseconds(timeout), cancellationToken);
		}

		public static void Wait(Task task, int timeoutMillis, CancellationToken cancellationToken)
		{
			WaitAsync(task, timeoutMillis, cancellationToken).GetAwaiter().GetResult();
		}

		public static void Wait(Task task, TimeSpan timeout, CancellationToken cancellationToken)
		{
			Wait(task, CoreUtil.TimeSpanToMilliseconds(timeout), cancellationToken);
		}
	}
}
