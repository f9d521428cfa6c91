/*
 * Keeps one WCF client per cache and hands it out under a reader/writer lock, creating a new one
 * only when the cached client is null or its channel is not Opened. A lookup checks first under
 * the read lock. On a miss it takes the write lock, checks again, closes the old client, builds a
 * new one through the factory and runs the optional initializer before caching the result. Each
 * lock wait times out after one second and surfaces as YieldException. Counts of successful
 * creations and of failed creations and initializations are traced when the cache is disposed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Services.Client
{
	public sealed class WcfRobustClientCache<T> : IDisposable where T : class
	{
		private readonly IWcfClientFactory<T> clientFactory;

		private readonly ReaderWriterLock locker = new ReaderWriterLock();
		private WcfSblClient<T> cachedClient;
		private const int AcquireLockTimeoutMillis = 1000;
		private long createClientSuccessCount;
		private long createClientFailCount;
		private long initClientFailCount;

		public WcfRobustClientCache(IWcfClientFactory<T> clientFactory)
		{
			this.clientFactory = clientFactory;
		}

		private static TResult WhileLockAcquired<TResult>(string verb, Action<int> acquireLock, Action releaseLock, Func<TResult> body, int millisecondsTimeout)
		{
			try
			{
				acquireLock(millisecondsTimeout);
			}
			catch (ApplicationException ex)
			{
				// ReaderWriterLock reports a timeout as ApplicationException, and only that type
				// is converted here; any other exception from acquiring the lock propagates
				// unchanged.
				throw new YieldException(string.Format("Timed out {0} lock ({1}ms)", verb, millisecondsTimeout), ex);
			}

			try
			{
				return body();
			}
			finally
			{
				releaseLock();
			}
		}

		private TResult WhileReadLockAcquired<TResult>(Func<TResult> body)
		{
			return WhileLockAcquired("read", locker.AcquireReaderLock, locker.ReleaseReaderLock, body, AcquireLockTimeoutMillis);
		}

		private TResult WhileWriteLockAcquired<TResult>(Func<TResult> body)
		{
			return WhileLockAcquired("write", locker.AcquireWriterLock, locker.ReleaseWriterLock, body, AcquireLockTimeoutMillis);
		}

		public WcfSblClient<T> GetClient(Action<WcfSblClient<T>> initClient = null)
		{
			var client = WhileReadLockAcquired(() => cachedClient?.InnerChannel.State == CommunicationState.Opened ? cachedClient : null);
			if (client == null)
			{
				client = WhileWriteLockAcquired(() =>
				{
					// Second check under the write lock: another thread may have installed a fresh
					// client between the release of the read lock and this point, and that client
					// is reused.
					if (cachedClient?.InnerChannel.State == CommunicationState.Opened)
					{
						return cachedClient;
					}

					// The stale client is closed and cleared before creation, so if the factory
					// throws, the cache is left empty rather than holding a dead client.
					InternalDispose();

					WcfSblClient<T> newClient;
					try
					{
						newClient = clientFactory.CreateWcfClient();
					}
					catch
					{
						Tracer.Warn("Failed to create client", this, nameof(GetClient));
						createClientFailCount++;
						throw;
					}

					try
					{
						initClient?.Invoke(newClient);
					}
					catch
					{
						Tracer.Warn("Failed to initialize client", this, nameof(GetClient));
						initClientFailCount++;
						// A client whose initialization fails is closed and never cached, and the
						// exception is rethrown to the caller.
						InternalDispose(ref newClient);
						throw;
					}

					createClientSuccessCount++;
					cachedClient = newClient;
					return cachedClient;
				});
			}

			return client;
		}

		public WcfSblClient<T> TryGetClient()
		{
			return WhileReadLockAcquired(() => cachedClient?.InnerChannel.State == CommunicationState.Opened ? cachedClient : null);
		}

		private void InternalDispose(ref WcfSblClient<T> client)
		{
			try
			{
				client?.Close();
			}
			catch (CommunicationObjectFaultedException)
			{
				// A faulted channel cannot be closed, so that case is traced only at Debug level;
				// other close errors are traced as Warn. In both cases the reference is set to
				// null in finally.
				Tracer.Debug("Failed to close client (" + client?.Name + ") because it is in the Faulted state", this, nameof(InternalDispose));
			}
			catch (Exception e)
			{
				Tracer.Warn("Failed to close client (" + client?.Name + ")", e, this, nameof(InternalDispose));
			}
			finally
			{
				client = null;
			}
		}

		private void InternalDispose()
		{
			InternalDispose(ref cachedClient);
		}

		public T TryGetChannel()
		{
			var client = TryGetClient();
			return client == null ? null : client.Channel;
		}

		public void Dispose()
		{
			locker.AcquireWriterLock(0);
			if (createClientSuccessCount >= 0L)
			{
				try
				{
					Tracer.Debug("Channel statistics for " + typeof(T).Name, new Dictionary<string, object>
					{
						["Clients created"] = createClientSuccessCount,
						["Create failed"] = createClientFailCount,
						["Init failed"] = initClientFailCount
					}, this, nameof(Dispose));
				}
				catch
				{
					// Don't let tracing exceptions stop cache disposal
				}
				finally
				{
					// Setting long.MinValue makes the >= 0 check fail on any later Dispose call,
					// so the statistics are traced only once.
					createClientSuccessCount = long.MinValue;
				}
			}

			try
			{
				InternalDispose();
			}
			finally
			{
				locker.ReleaseWriterLock();
			}
		}

		internal void UnitTest_ActOnClient(Action<WcfSblClient<T>> doSomethingToClient)
		{
			WhileReadLockAcquired(() =>
			{
				doSomethingToClient(cachedClient);
				return 0;
			});
		}
	}
}
