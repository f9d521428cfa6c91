/*
 * Plain mutable class implementing IReportUserDetails with contact, description, product, platform
 * and license fields; unlike most neighbouring report types it has no data contract attributes.
 */
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    public class ReportUserDetails : IReportUserDetails
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
        public string Phone { get; set; }
        public string Ticket { get; set; }
        public string ProductVersion { get; set; }
        public string CountryCode { get; set; }
        public string Platform { get; set; }
        public string LicenseKeys { get; set; }
        public string LicenseEdition { get; set; }
        /// <summary>
        /// The only non-string member, and it defaults to false.
        /// </summary>
        public bool LicenseIssue { get; set; }
    }
}
