/*
 * Holds a numeric version as a long with a user string.
 */
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    public class TlsVersion
    {
        public long Version { get; set; }
        public string User { get; set; }
    }
}
