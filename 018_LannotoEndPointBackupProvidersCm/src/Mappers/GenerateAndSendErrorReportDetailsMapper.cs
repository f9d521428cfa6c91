/*
 * Converts the SDK's error-report instruction into a list of the agent's error report details, one
 * per parameter set. Contact fields are copied across, and endpoint identifiers are added when
 * present.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.EndpointSdk;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using ErrorReportDetails = Lannoto.EndPointBackup.Contracts.Data.ErrorReportDetails;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class GenerateAndSendErrorReportDetailsMapper
    {
        public static ErrorReportDetails ToErrorReportDetails(this ErrorReportParameters errorReportParameters)
        {
            if (errorReportParameters == null)
            {
                return null;
            }

            // AutoUpload is set to true for every report built here, whatever the parameters say.
            var errorReportDetails = new ErrorReportDetails
            {
                AutoUpload = true,
                Description = errorReportParameters.Description,
                Email = errorReportParameters.EmailAddress,
                FullName = errorReportParameters.FullName,
                Phone = errorReportParameters.PhoneNumber,
                Ticket = errorReportParameters.TicketNumber,
            };


            // The endpoint identifier is optional; without it, EndpointId and EntityId keep their
            // defaults.
            if (errorReportParameters.EndpointIdentifier != null)
            {
                errorReportDetails.EndpointId = errorReportParameters.EndpointIdentifier.EndpointId;
                errorReportDetails.EntityId = errorReportParameters.EndpointIdentifier.CustomerEntityId;
            }

            return errorReportDetails;
        }

        public static List<ErrorReportDetails> ToErrorReportDetailsList(
            this EndpointManagerGenerateAndSendErrorReportDetails generateAndSendErrorReportDetails)
        {
            if (generateAndSendErrorReportDetails == null)
            {
                return null;
            }

            var result = new List<ErrorReportDetails>();

            // Each parameter set maps one to one and nulls are not filtered, so a null entry
            // yields a null item at the same position in the result.
            foreach (var errorReportParameters in generateAndSendErrorReportDetails.ErrorReportParameters)
            {
                result.Add(errorReportParameters.ToErrorReportDetails());
            }

            return result;
        }

    }
}
