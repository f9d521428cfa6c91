/*
 * Repository contract for records of successful sandbox restores, keyed by string id. Get, create,
 * update and delete each come as a single-item and a collection overload. Create returns the new
 * id or ids.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface ISuccessfulSandboxRestores
    {
        SuccessfulSandboxRestore Get(string id);
        IEnumerable<SuccessfulSandboxRestore> Get();
        string Create(SuccessfulSandboxRestore successfulSandboxRestore);
        IEnumerable<string> Create(IEnumerable<SuccessfulSandboxRestore> successfulSandboxRestores);
        void Update(SuccessfulSandboxRestore successfulSandboxRestore);
        void Update(IEnumerable<SuccessfulSandboxRestore> successfulSandboxRestores);
        void Delete(string id);
        void Delete(IEnumerable<string> ids);
    }
}
