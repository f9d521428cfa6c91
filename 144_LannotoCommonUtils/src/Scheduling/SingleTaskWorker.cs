/*
 * Runs queued delegates one at a time, in queue order, on a single long-running worker fed by a
 * bounded queue. Each delegate becomes a task started on a private scheduler whose QueueTask does
 * nothing. The task therefore runs only when the worker loop takes it from the queue and executes
 * it. WaitForTasksToCompleteAsync closes the queue and returns the worker loop's task. The generic
 * subclass binds one context object that is passed to every delegate.
 */
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.Scheduling
{
	public class SingleTaskWorker
	{
		protected CancellationToken				cancellation;
		private readonly SingleTaskScheduler	singleTaskScheduler;

		public				SingleTaskWorker( int queueSize, CancellationToken cancellation )
		{
			this.cancellation = cancellation;
			singleTaskScheduler = new SingleTaskScheduler( queueSize, cancellation );
		}

		public Task					QueueWork( Action action )
		{
			return singleTaskScheduler.QueueWork( action );
		}

		/// <summary>
		/// Completes once the work task has found room in the queue, and yields that work task;
		/// PerformWorkAsync unwraps it so the caller waits for the work itself.
		/// </summary>
		public Task< Task >			QueueWorkAsync( Action action )
		{
			return singleTaskScheduler.QueueWorkAsync( action );
		}

		public Task					PerformWorkAsync( Action action )
		{
			return QueueWorkAsync( action ).Unwrap();
		}

		public Task< TResult >		QueueWork< TResult >( Func<TResult> func )
		{
			return singleTaskScheduler.QueueWork( func );
		}

		public Task< Task< TResult > >	QueueWorkAsync< TResult >( Func<TResult> func )
		{
			return singleTaskScheduler.QueueWorkAsync( func );
		}

		public Task< TResult >		PerformWorkAsync< TResult >( Func<TResult> func )
		{
			return QueueWorkAsync( func ).Unwrap();
		}

		public Task			WaitForTasksToCompleteAsync()
		{
			return singleTaskScheduler.WaitForTasksToCompleteAsync();
		}

		public bool			CanPerformWork		=> singleTaskScheduler.CanPerformWork;

		public static SingleTaskWorker< TContext > Create< TContext >
			( TContext context
			, int queueSize
			, CancellationToken cancellation )
		{
			return new SingleTaskWorker< TContext >( context, queueSize, cancellation );
		}

		private sealed class		SingleTaskScheduler : TaskScheduler
		{
			private CancellationToken		cancellation;
			
			private readonly Task			workerTask;
			private readonly AsyncProducerConsumerQueue< Task >
											taskQueue;
			private Thread					workThread;
			private bool					canPerformWork = true;

			public				SingleTaskScheduler( int queueSize, CancellationToken cancellation )
			{
				this.cancellation = cancellation;
				taskQueue = new AsyncProducerConsumerQueue< Task >( queueSize );
				// LongRunning gives the consuming loop a dedicated thread.
				workerTask = Task.Factory.StartNew( DoWork, TaskCreationOptions.LongRunning );
			}

			private void	DoWork()
			{
				// Recorded first so that TryExecuteTaskInline can recognise the worker thread.
				workThread = Thread.CurrentThread;
				Tracer.Info( $"Starting scheduler on task {Task.CurrentId}", this );
				try
				{
					// Ends normally after CompleteAdding once the queue is empty. Cancelling the
					// token ends it with an exception that the catch below traces, and any items
					// still queued then never run.
					foreach ( var task in taskQueue.GetConsumingEnumerable( cancellation ) )
					{
						Tracer.Debug( $"Executing {task.Id} {task.Status}", this );
						// Exceptions thrown by the work are stored in the task instead of
						// escaping, so one failing item does not stop the loop.
						TryExecuteTask( task );
						var		exception = task.Exception;
						if ( exception != null )
							Tracer.Info( "Task threw an exception: " + exception.GetType().FullName + " '" + exception.Message + "'", this );
					}
					Tracer.Info( $"Finished scheduler on task {Task.CurrentId}", this );
				}
				catch ( Exception ex )
				{
					Tracer.Error( $"Scheduler on task {Task.CurrentId} failed", ex, this );
				}
			}

			protected override IEnumerable< Task >		GetScheduledTasks()
			{
				throw new NotSupportedException();
			}

			protected override void						QueueTask( Task task )
			{}

			protected override bool						TryExecuteTaskInline( Task task, bool taskWasPreviouslyQueued )
			{
				return Thread.CurrentThread == workThread;
			}

			public Task					QueueWork( Action action )
			{
				// StartNew calls this scheduler's empty QueueTask, so the task exists but stays
				// unstarted until the loop dequeues it. Enqueue blocks while the queue holds
				// queueSize items.
				var				workTask = Task.Factory.StartNew( action, cancellation, TaskCreationOptions.None, this );
				taskQueue.Enqueue( workTask, cancellation );
				return workTask;
			}

			public async Task< Task >	QueueWorkAsync( Action action )
			{
				var				workTask = Task.Factory.StartNew( action, cancellation, TaskCreationOptions.None, this );
				// Awaits room in the queue instead of blocking the calling thread.
				await taskQueue.EnqueueAsync( workTask, cancellation ).ConfigureAwait( continueOnCapturedContext: false );
				return workTask;
			}

			public Task< TResult >		QueueWork< TResult >( Func<TResult> func )
			{
				var				workTask = Task.Factory.StartNew( func, cancellation, TaskCreationOptions.None, this );
				taskQueue.Enqueue( workTask, cancellation );
				return workTask;
			}

			public async Task< Task< TResult > >	QueueWorkAsync< TResult >( Func<TResult> func )
			{
				var				workTask = Task.Factory.StartNew( func, cancellation, TaskCreationOptions.None, this );
				await taskQueue.EnqueueAsync( workTask, cancellation ).ConfigureAwait( continueOnCapturedContext: false );
				return workTask;
			}

			public Task					WaitForTasksToCompleteAsync()
			{
				// After this the queue accepts no more items, and the returned task completes once
				// the loop has consumed the rest.
				taskQueue.CompleteAdding();
				canPerformWork = false;
				return workerTask;
			}

			public bool					CanPerformWork	=> canPerformWork;
		}
	}

	public class			SingleTaskWorker< TContext >
		:	SingleTaskWorker
	{
		public readonly TContext	Context;

		public 				SingleTaskWorker( TContext context, int queueSize, CancellationToken cancellation )
			:	base( queueSize, cancellation )
		{
			Context = context;
		}

		public Task					
			QueueWork( Action< TContext > action )
		{
			return base.QueueWork( () => { action( Context ); } );
		}

		public Task< Task >			
			QueueWorkAsync( Action< TContext > action )
		{
			return base.QueueWorkAsync( () => { action( Context ); } );
		}

		public Task					
			PerformWorkAsync( Action< TContext > action )
		{
			return base.PerformWorkAsync( () => { action( Context ); } );
		}

		public Task< TResult >		
			QueueWork< TResult >( Func< TContext, TResult > func )
		{
			// No member of this class takes a parameterless lambda, so this resolves to the base
			// Func<TResult> overload instead of recursing.
			return QueueWork( () => func( Context ) );
		}

		public Task< Task< TResult > >
			QueueWorkAsync< TResult >( Func< TContext, TResult > func )
		{
			return QueueWorkAsync( () => func( Context ) );
		}

		public Task< TResult >		
			PerformWorkAsync< TResult >( Func< TContext, TResult > func )
		{
			return PerformWorkAsync( () => func( Context ) );
		}
	}
}
