using System;

using Lannoto.Common.Tracing;

using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Client
{
	/// <summary>
	/// A 'dummy' operation service - client side, for disconnected sessions, which have no store
	/// service to register their operation with. No other operation is known, so no PPF is ever
	/// restricted by a restore and a restriction is never obstructed by a backup.
	/// </summary>
	public class NoOperationService : IOperationService
	{
		public void StartTargetBackupSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, Guid realmId)
		{
			Tracer.Info("No operation service!", this, nameof(StartTargetBackupSession));
		}

		public void StartEntityRetentionSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, Guid realmId)
		{
			Tracer.Info("No operation service!", this, nameof(StartEntityRetentionSession));
		}

		public void StartMaintenanceSession(ServiceAuthDetails authDetails, Guid operationId, Guid realmId)
		{
			Tracer.Info("No operation service!", this, nameof(StartMaintenanceSession));
		}

		public void StopSession(OperationStatusTraits finalState) { }

		public bool TryToRestrictPPF(int ppfId)
		{
			Tracer.Verbose("No backup to wait for", this, nameof(TryToRestrictPPF));
			return true;
		}

		public void UnrestrictPPF() { }

		public int GetRestrictedPPFId()
		{
			// 0 means no PPF is restricted.
			return 0;
		}

		public void HeartBeat() { }
	}
}
