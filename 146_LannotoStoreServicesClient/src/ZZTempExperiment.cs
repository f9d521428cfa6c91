// TEMPORARY EXPERIMENT - to be deleted
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Contracts;
namespace Lannoto.Store.Services.Client
{
    public class ZZTempNoOpService : IOperationService
    {
        public void HeartBeat() { }
        public void StartTargetBackupSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, Guid realmId) { }
        public void StartEntityRetentionSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, Guid realmId) { }
        public void StartMaintenanceSession(ServiceAuthDetails authDetails, Guid operationId, Guid realmId) { }
        public void StopSession(OperationStatusTraits finalState) { }
        public bool TryToRestrictPPF(int ppfId) => true;
        public void UnrestrictPPF() { }
        public int GetRestrictedPPFId() => -1;
    }
}
