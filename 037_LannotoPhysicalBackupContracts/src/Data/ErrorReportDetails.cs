/*
 * Carries contact fields, a description and ticket text for an error report, plus an auto-upload
 * flag; every string starts null.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class ErrorReportDetails
    {
        public bool AutoUpload { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Description { get; set; }
        public string Ticket { get; set; }

    }
}
