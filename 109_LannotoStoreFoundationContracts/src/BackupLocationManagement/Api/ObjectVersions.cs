/*
 * Pairs an object key with its version identifiers, stored as given in readonly fields set once at
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public sealed class ObjectVersions
    {
        public readonly string Key;
        public readonly IList<string> VersionIds;

        /// <summary>
        /// Only null throws ArgumentNullException; an empty key or empty version list is accepted.
        /// </summary>
        public ObjectVersions(string key, IList<string> versionIds)
        {
            this.Key = key ?? throw new ArgumentNullException(nameof(key));
            this.VersionIds = versionIds ?? throw new ArgumentNullException(nameof(versionIds));
        }
    }
}
