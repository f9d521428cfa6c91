using System;
using System.ServiceModel;
using Lannoto.Common.Castle;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Locking;
using Lannoto.Store.Services.Server.Terms;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// The locking service: a term per lock group (TermLockGroupParams) over a LockingServiceCore,
	/// whose locks are released when the term ends.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public sealed class LockingService : TermService<IComponentWrapper<LockingServiceCore>>, ILockingServiceWcf
	{
		private readonly IComponentContainer container;

		public LockingService(IAuthenticator authenticator, TermManager<IComponentWrapper<LockingServiceCore>> termManager, IComponentContainer container)
			: base(authenticator, termManager)
		{
			this.container = container;
		}

		protected override IComponentWrapper<LockingServiceCore> StartCore(ServiceAuthDetails authDetails, TermParams startTermParams, out Guid operationId)
		{
			// Locks belong to a job, not to an operation.
			operationId = Guid.Empty;
			var core = new ComponentWrapper<LockingServiceCore>(container);
			try
			{
				core.Component.StartTerm(((TermLockGroupParams)startTermParams).LockGroupId);
				return core;
			}
			catch
			{
				core.Dispose();
				throw;
			}
		}

		protected override void OnTermStarted(IComponentWrapper<LockingServiceCore> core, TermKey termKey)
		{
			core.Component.TermKey = termKey;
		}

		protected override void StopCore(IComponentWrapper<LockingServiceCore> core, TermParams stopTermParams)
		{
			core.Component.StopTerm();
		}

		public LockStatus AcquireLock(ulong lockToken, string key, LockMode lockMode, TimeSpan timeout)
		{
			return Call(core => core.Component.AcquireLock(lockToken, key, lockMode, timeout));
		}

		public bool ReleaseLock(ulong lockToken)
		{
			return Call(core => core.Component.ReleaseLock(lockToken));
		}
	}
}
