/*
 * Holds one key with its listed object entries; both must be non-null, and the sequence is stored
 * as passed, without being copied.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public sealed class ObjectInfoGroup : IObjectInfoGroup
    {
        public string Key { get; }
        public IEnumerable<ObjectInfo> ObjectInfos { get; }

        public ObjectInfoGroup(string key, IEnumerable<ObjectInfo> objectInfos)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            ObjectInfos = objectInfos ?? throw new ArgumentNullException(nameof(objectInfos));
        }
    }
}
