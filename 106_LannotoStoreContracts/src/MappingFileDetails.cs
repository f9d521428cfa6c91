/*
 * Immutable pair of a mapping file's version time and whether it is a milestone; the time's Kind
 * is not checked.
 */
using System;

namespace Lannoto.Store.Contracts
{
    public class MappingFileDetails
    {
        public DateTime Version { get; }

        public bool IsMilestone { get; }

        public MappingFileDetails(DateTime version, bool isMilestone)
        {
            Version = version;
            IsMilestone = isMilestone;
        }
    }
}
