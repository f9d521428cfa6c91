/*
 * Reports an OS version string and whether that OS and TLS 1.2 are supported.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{

    public class OsVersionInfo
    {
        public bool IsSupported { get; set; }
        public bool IsTls12Supported { get; set; }
        public string OsVersion { get; set; }
    }
}
