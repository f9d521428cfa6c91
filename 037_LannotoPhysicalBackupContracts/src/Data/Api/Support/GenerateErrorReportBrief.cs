/*
 * Input for an error report: contact name, email and phone, a ticket number, a description, and
 * whether to upload it automatically.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Support
{
    public class GenerateErrorReportBrief
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string TicketNumber { get; set; }

        public string Description { get; set; }

        public bool AutoUpload { get; set; }
    }
}
