/*
 * Reports whether the current OS is supported, its name, and whether TLS 1.2 is supported.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public class OsSupportedBrief
    {
        public bool OsSupported { get; set; }
        public string CurrentOs { get; set; }
        public bool IsTls12Supported { get; set; }
    }
}
