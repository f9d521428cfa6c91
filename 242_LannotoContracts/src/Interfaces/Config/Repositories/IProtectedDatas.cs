/*
 * Repository contract for ProtectedData records keyed by string id. It also supports a reverse
 * lookup from a value to its id. Create takes a useExistingId flag that defaults to false, and
 * upsert is offered alongside separate create and update calls.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IProtectedDatas
    {
        IEnumerable<ProtectedData> Get();
        ProtectedData GetValue(string protectedDataId);
        string GetId(string value);
        string Create(ProtectedData protectedData, bool useExistingId = false);
        void Update(ProtectedData protectedData);
        void Delete(string protectedDataId);
        void Delete(IEnumerable<string> protectedDataIds);
        void Upsert(ProtectedData protectedData);
    }
}
