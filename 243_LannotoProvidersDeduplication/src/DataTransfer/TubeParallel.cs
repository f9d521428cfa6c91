/*
 * Spreads a chain of tube connectors over several worker threads. Each thread drains the bridge's
 * inner chain into the bridge, so every section between the bridge and the first non-parallel tube
 * runs once per thread. The constructor attaches the inner tube at the bridge's innermost
 * connector, Open scales concurrency levels and starts the threads, and the last thread to finish
 * puts a final null block unless an error is pending. Errors from the workers and from closing are
 * gathered into one list under a lock on this instance, and CloseSelf rethrows them after joining
 * the threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeParallel : TubeConnector
	{
		private readonly Bridge _bridge;
		private readonly Tube _firstNonParallelTube;
		private readonly Thread[] _threads;
		/// <summary>
		/// Counts workers still running; whichever thread brings it to zero ends the stream.
		/// </summary>
		private int _activeThreads;
		private IList<Exception> _errors;

		public TubeParallel(Tube innerTube, Bridge parallelTube, int threadCount)
			: base(parallelTube)
		{
			var bridgeInnerMost = parallelTube.InnerMostConnector;
			// The innermost connector must be empty because the inner tube is attached there
			// below.
			if (bridgeInnerMost.InnerTube != null)
			{
				throw new ArgumentException("TubeConnector expected to have null innermost Tube", "parallelTube");
			}

			_bridge = parallelTube;

			_threads = new Thread[threadCount];
			for (int index = 0; index < _threads.Length; index++)
			{
				_threads[index] = Lannoto.Common.Utils.Threads.Create(ProcessBlocks, null);
			}

			// Workers call the inner tube at the same time, so a tube that does not allow
			// concurrency is wrapped.
			bridgeInnerMost.InnerTube = innerTube.AllowsConcurrency ?
				innerTube : new TubeAllowConcurrent(innerTube);

			// Marks where the parallel sections end; GetParallelTubeSections stops walking at this
			// tube.
			_firstNonParallelTube = bridgeInnerMost.InnerTube;
		}

		public override void Open()
		{
			if (IsOpen)
			{
				throw new InvalidOperationException("Tube already open");
			}

			foreach (var tube in GetParallelTubeSections())
			{
				// With 4 threads, a section at level 1 becomes level 4, because each thread runs
				// its own pass through it.
				tube.ConcurrencyLevel *= _threads.Length;
			}

			_firstNonParallelTube.ConcurrencyLevel *= _threads.Length;
			ConcurrencyLevel = _threads.Length;

			OpenInner();

			cachedMetricFetch = cachedMetricFetch ??
				new Telemetry.Metric(Telemetry.Purposes.Fetch, Name, TelemetryFilename, ConcurrencyLevel);

			cachedMetricProcess = cachedMetricProcess ??
				new Telemetry.Metric(Telemetry.Purposes.Process, Name, TelemetryFilename, ConcurrencyLevel);

			int started = 0;
			// The counter is raised before any thread starts, so a thread that finishes early
			// cannot reach zero and send the final null block too soon.
			Interlocked.Add(ref _activeThreads, _threads.Length);
			foreach (var thread in _threads)
			{
				try
				{
					thread.Start();
					started++;
				}
				catch (Exception)
				{
					// Removes the threads that never started: with 4 threads and a failure on the
					// third (started = 2), the counter drops from 4 to 2.
					Interlocked.Add(ref _activeThreads, -(_threads.Length - started));
					throw;
				}
			}

			IsOpen = true;
		}

		protected override void CloseSelf(Deadline deadline)
		{
			for (int index = 0; index < _threads.Length; index++)
			{
				var thread = _threads[index];
				if (thread != null)
				{
					try
					{
						// All joins share one deadline, so each join waits only for the time that
						// is left.
						if (!thread.Join(deadline.RemainingNonNegative))
						{
							Tracer.Warn($"Timed out waiting for thread {thread.ManagedThreadId}", this, nameof(CloseSelf));
							throw new TimeoutException();
						}
					}
					catch (Exception e)
					{
						lock (this)
						{
							LannotoAggregateException.Aggregate(ref _errors, e);
						}
					}
					finally
					{
						// Clearing the slot makes a later close skip this thread.
						_threads[index] = null;
					}
				}
			}

			lock (this)
			{
				if (_errors != null && _errors.Any())
				{
					Tracer.Error("Failed to close one or more parallel threads", this, nameof(CloseSelf));
					LannotoAggregateException.Throw(_errors);
				}
			}

			base.CloseSelf(deadline);
		}

		/// <summary>
		/// Blocks flow through the worker threads, so this hook has no work.
		/// </summary>
		protected override void ProcessBlock(BlockInfo block) { }

		private void ProcessBlocks()
		{
			try
			{
				OpenOnWorkerThread();
				_bridge.InnerTube.Drain(_bridge.PutBlock);
			}
			catch (Exception exception)
			{
				try
				{
					_bridge.PutError(exception);
				}
				catch (Exception exception2)
				{
					Tracer.Error("Failed to transfer exception", exception2, this, nameof(ProcessBlocks));
				}
			}
			finally
			{
				try
				{
					// Only the final decrement sees zero, so at most one thread ends the stream.
					if (Interlocked.Decrement(ref _activeThreads) == 0)
					{
						if (_bridge.Error == null)
						{
							Tracer.Info("Last thread ready, putting final null block", this, nameof(ProcessBlocks));
							_bridge.PutBlock(null);
						}
						else
						{
							Tracer.Error("Last thread ready, an error is being propagated", this, nameof(ProcessBlocks));
						}
					}
				}
				catch (Exception exception)
				{
					lock (this)
					{
						LannotoAggregateException.Aggregate(ref _errors, exception);
					}
				}

				CloseOnWorkerThread();
			}
		}

		protected string GetThreadName()
		{
			return $"{GetType().Name}#{Thread.CurrentThread.ManagedThreadId}";
		}

		protected IEnumerable<Tube> GetParallelTubeSections()
		{
			TubeConnector iterator = _bridge;
			// Walks inward from the bridge and stops at the first non-parallel tube or at an inner
			// tube that is not a connector.
			while (iterator != null && iterator != _firstNonParallelTube)
			{
				yield return iterator;
				iterator = iterator.InnerTube as TubeConnector;
			}
		}

		protected internal override void OpenOnWorkerThread()
		{
			var threadName = GetThreadName();
			Thread.CurrentThread.Name = threadName;

			// Sections are opened innermost first, in reverse order of the walk.
			foreach (var iterator in GetParallelTubeSections().Reverse())
			{
				iterator.OpenOnWorkerThread();
			}

			base.OpenOnWorkerThread();
		}

		protected internal override void CloseOnWorkerThread()
		{
			foreach (var iterator in GetParallelTubeSections().Reverse())
			{
				try
				{
					iterator.CloseOnWorkerThread();
				}
				catch (Exception exception)
				{
					lock (this)
					{
						LannotoAggregateException.Aggregate(ref _errors, exception);
					}
				}
			}

			try
			{
				base.CloseOnWorkerThread();
			}
			catch (Exception exception)
			{
				lock (this)
				{
					LannotoAggregateException.Aggregate(ref _errors, exception);
				}
			}
		}
	}
}
