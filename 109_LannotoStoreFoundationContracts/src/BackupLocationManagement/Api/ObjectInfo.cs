/*
 * Identifies one stored object by a required key and an optional version id, and also acts as a
 * group of one, so a single entry can go wherever an IObjectInfoGroup is expected.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class ObjectInfo : IObjectInfoGroup, IRenderableAsProperties
    {
        public string Key { get; }

        public IEnumerable<ObjectInfo> ObjectInfos
        {
            // Yields only this instance, so the group always has exactly one entry.
            get { yield return this; }
        }

        public readonly string VersionId;

        public ObjectInfo(string key, string versionId)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            VersionId = versionId;
        }

        public ObjectInfo(string key) : this(key, null)
        {
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Key)] = Key;
            // Unversioned objects render only their key.
            if (VersionId != null)
                props[nameof(VersionId)] = VersionId;
        }
    }
}
