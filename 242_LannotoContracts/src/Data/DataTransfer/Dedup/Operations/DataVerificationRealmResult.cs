/*
 * Pairs a realm ID with a list of affected entities. The parameterless constructor leaves both
 * null, and the other constructor stores the given list reference without copying it.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class DataVerificationRealmResult {
        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public List<AffectedEntity> AffectedVms { get; set; }
        
        public DataVerificationRealmResult() { }



        public DataVerificationRealmResult(string realmId, List<AffectedEntity> affectedVms) {
            this.RealmId = realmId;
            this.AffectedVms = affectedVms;
        }
    }
}
