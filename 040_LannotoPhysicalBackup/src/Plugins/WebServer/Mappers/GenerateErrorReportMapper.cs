/*
 * Converts the support page's error-report request into the ErrorReportDetails contract, and
 * returns null for a null input.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Support;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Mappers
{
    public static class GenerateErrorReportMapper
    {
        #region Contracts.Data.Api.Support.GenerateErrorReportBrief

        public static ErrorReportDetails ToErrorReportDetails(this GenerateErrorReportBrief errorDetails)
        {
            if (errorDetails == null)
            {
                return null;
            }

            // Two fields change names on the way: Name becomes FullName and TicketNumber becomes
            // Ticket. The rest copy across under the same names.
            return new ErrorReportDetails
            {
                AutoUpload = errorDetails.AutoUpload,
                Email = errorDetails.Email,
                Description = errorDetails.Description,
                FullName = errorDetails.Name,
                Phone = errorDetails.Phone,
                Ticket = errorDetails.TicketNumber
            };
        }

        #endregion
    }
}
