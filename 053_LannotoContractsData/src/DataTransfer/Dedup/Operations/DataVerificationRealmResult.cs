/*
 * Pairs a realm id with the VMs affected in it. The parameterless constructor leaves both null,
 * and the other constructor stores the given list itself, not a copy.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  [DataContract]
  public class DataVerificationRealmResult
  {
    [DataMember]
    public string RealmId { get; set; }

    [DataMember]
    public List<AffectedVm> AffectedVms { get; set; }

    public DataVerificationRealmResult()
    {
    }

    public DataVerificationRealmResult(string realmId, List<AffectedVm> affectedVms)
    {
      RealmId = realmId;
      AffectedVms = affectedVms;
    }
  }
}
