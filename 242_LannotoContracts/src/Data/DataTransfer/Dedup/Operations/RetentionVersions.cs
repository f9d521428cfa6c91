/*
 * Two lists of version timestamps, one of versions to keep and one of versions to delete. Clone
 * copies each list into a new List, so later changes to either object's lists do not reach the
 * other. Both lists must be non-null, or the List constructor throws.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class RetentionVersions
    {
        public IList<DateTime> KeepVersionList;
        public IList<DateTime> DeleteVersionList;

        public RetentionVersions Clone()
        {
            return new RetentionVersions()
            {
                DeleteVersionList = new List<DateTime>(DeleteVersionList),
                KeepVersionList = new List<DateTime>(KeepVersionList)
            };
        }
    }
}
