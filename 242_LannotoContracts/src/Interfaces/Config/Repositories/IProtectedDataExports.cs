/*
 * Repository contract for protected data exports, stored as ProtectedData records and keyed by
 * string id. Create returns the new id, or one id per item for the batch overload. Update and
 * delete also come in single and batch forms.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IProtectedDataExports
    {
        IEnumerable<ProtectedData> Get();
        ProtectedData GetValue(string protectedDataExportId);
        string Create(ProtectedData protectedDataExport);
        IEnumerable<string> Create(IEnumerable<ProtectedData> protectedDataExports);
        void Update(ProtectedData protectedDataExport);
        void Update(IEnumerable<ProtectedData> protectedDataExports);
        void Delete(string protectedDataExportId);
        void Delete(IEnumerable<string> protectedDataIds);
    }
}
