/*
 * Reads and upserts retention policies per EntityIdentifier, and deletes V8 entries, returning an
 * int.
 */
using Lannoto.Store.Contracts;
using Lannoto.Obs.SharedContracts;

using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  public interface IEntityRetentionPolicies
  {
    #region Public methods


    List<EntityRetentionPolicy> Get();


    EntityRetentionPolicy Get(EntityIdentifier entityIdentifier);


    void Upsert(EntityRetentionPolicy item);


    int DeleteV8Entries();


    #endregion
  }
}
