using System;
using System.ServiceModel;
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Operations;
using Lannoto.Store.Services.Server.Terms;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// The operation service: a term per operation (a target backup or entity retention of the
	/// caller's job, or a maintenance operation of its own id) over an OperationServiceCore.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public sealed class OperationService : TermService<OpServiceTermData>, IOperationServiceWcf
	{
		private readonly IComponentContainer container;

		public OperationService(IAuthenticator authenticator, TermManager<OpServiceTermData> termManager, IComponentContainer container)
			: base(authenticator, termManager)
		{
			this.container = container;
		}

		protected override OpServiceTermData StartCore(ServiceAuthDetails authDetails, TermParams startTermParams, out Guid operationId)
		{
			var termParams = (TermOperationParams)startTermParams;
			var maintenanceParams = termParams as TermMaintenanceOperationParams;
			// A maintenance operation has an id of its own; any other operation is its job's.
			operationId = maintenanceParams?.OperationId ?? authDetails.JobId;
			IOperationParameters operationParameters = maintenanceParams != null
				? new MaintenanceOperationParameters(maintenanceParams)
				: new TargetEntityWriteOperationParameters((TermEntityOperationParams)termParams);

			var core = new ComponentWrapper<OperationServiceCore>(container);
			try
			{
				return new OpServiceTermData(core.Component.StartSession(operationId, termParams.OpType, operationParameters), core);
			}
			catch
			{
				core.Dispose();
				throw;
			}
		}

		/// <summary>
		/// The core ends an operation with a final state; any other status (the client's abort, a
		/// failed session's error) leaves the operation to be ended as disposed with its term.
		/// </summary>
		protected override void StopCore(OpServiceTermData termData, TermParams stopTermParams)
		{
			var finalState = ((TermOperationStatusParams)stopTermParams).OperationStatus;
			switch (finalState)
			{
				case OperationStatusTraits.Success:
				case OperationStatusTraits.CompletedButRestoreBookedPPF:
				case OperationStatusTraits.Fail:
				case OperationStatusTraits.NotAttempted:
					termData.Core.StopSession(finalState);
					break;
			}
		}

		protected override void HeartBeatCore(OpServiceTermData termData)
		{
			termData.Core.HeartBeat();
		}

		public bool TryToRestrictPPF(int ppfId)
		{
			return Call(termData => termData.Core.TryToRestrictPpf(ppfId));
		}

		public void UnrestrictPPF()
		{
			Call(termData => termData.Core.UnrestrictPpf());
		}

		public int GetRestrictedPPFId()
		{
			return Call(termData => termData.Core.GetRestrictedPpfId());
		}
	}
}
