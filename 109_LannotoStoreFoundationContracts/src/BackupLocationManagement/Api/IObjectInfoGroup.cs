/*
 * Groups ObjectInfo entries under a single string Key as an enumerable.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public interface IObjectInfoGroup
    {
        string Key { get; }
        IEnumerable<ObjectInfo> ObjectInfos { get; }
    }
}
