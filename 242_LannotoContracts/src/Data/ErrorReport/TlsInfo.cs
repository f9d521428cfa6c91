/*
 * Groups a version folder name with a list of TlsVersion entries.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.ErrorReport
{
    public class TlsInfo
    {
        public string VersionFolder { get; set; }
        public List<TlsVersion> TlsVersions { get; set; }
    }
}
