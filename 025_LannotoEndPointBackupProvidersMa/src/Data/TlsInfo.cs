using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Providers.Manager.ErrorReporter.Data
{
    /// <summary>
    /// The TLS settings found under one SCHANNEL protocol folder (for example "TLS 1.2").
    /// </summary>
    public class TlsInfo
    {
        public string VersionFolder { get; set; }
        public List<TlsVersion> TlsVersions { get; set; }
    }
}
