/*
 * Contract for file entries that carry a hash string and a version timestamp.
 */
using System;

namespace Lannoto.Common.Backup
{
    public interface ICustomFileEntry
    {
        string ECHash { get; set; }

        DateTime VersionTimestamp { get; set; }
    }
}
