/*
 * Holds a license key to submit, plus a general reply with a numeric status and a message.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.License
{
    public class LicenseKeyBrief
    {
        public string LicenseKey { get; set; }
    }

    public class ApiWebResponse
    {
        public int Status { get; set; }

        public string Message { get; set; }
    }
}
