/*
 * Turns a licence edition into the short label put in error reports; the four known editions get
 * fixed names, such as Standard for LANNOTO_PHYSICALBACKUP.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;

namespace Lannoto.PhysicalBackup.Providers.ErrorReporter.Helpers
{
    /// <summary>
    /// Names that the error report server records for the licence edition.
    /// </summary>
    public static class ErrorReporterMapper
    {
        public static string KeyEditionToErrorReportString(KeyEditions edition)
        {
            switch (edition)
            {
                case KeyEditions.LANNOTO_PHYSICALBACKUP_TRIAL:
                    return "Trial";
                case KeyEditions.LANNOTO_PHYSICALBACKUP_MSP:
                    return "MSP";
                case KeyEditions.LANNOTO_PHYSICALBACKUP:
                    return "Standard";
                case KeyEditions.LANNOTO_PHYSICALBACKUP_UNKNOWN:
                    return "Unknown";
                // Any other value, including a number outside the enum, falls back to ToString,
                // which gives the member name or the number itself.
                default:
                    return edition.ToString();
            }
        }
    }
}
