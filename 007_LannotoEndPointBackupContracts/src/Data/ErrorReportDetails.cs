/*
 * Plain data holder for an error report: contact details, a description, a ticket reference, the
 * entity and endpoint it concerns, and whether to upload it automatically.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class ErrorReportDetails
    {
        public bool AutoUpload { get; set; }

        public string FullName { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Description { get; set; }

        public string Ticket { get; set; }

        public string EntityId { get; set; }

        public string EndpointId { get; set; }
    }
}
