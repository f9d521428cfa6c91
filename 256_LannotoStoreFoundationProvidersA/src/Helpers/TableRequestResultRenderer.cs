/*
 * Formats a table-SDK RequestResult the same way as the blob-SDK version. It collects error code,
 * status, start and request times, and service request ID into a dictionary. Non-empty additional
 * details and any exception's type and message are appended before DictionaryRenderer writes the
 * lot.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lannoto.Common.Tracing.Formatters;
using Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    /// <summary>
    /// Formats a RequestResult (coming from the Tables SDK)
    /// </summary>
    public class TableRequestResultRenderer : IRenderer<RequestResult>
    {
        private static readonly DictionaryRenderer CoRenderer = new DictionaryRenderer();

        public uint Precedence => 1000;

        public void Render(RequestResult requestResult, IndentedTextWriter writer)
        {
            // The status renders as number plus enum name, so 409 gives "409 Conflict". An unnamed
            // code repeats the number.
            var properties = new Dictionary<string, object>
            {
                ["ErrorCode"] = requestResult.ErrorCode,
                ["HttpStatusCode"] = $"{requestResult.HttpStatusCode} {(HttpStatusCode) requestResult.HttpStatusCode}",
                ["HttpStatusMessage"] = requestResult.HttpStatusMessage,
                ["StartTime"] = requestResult.StartTime,
                ["RequestDate"] = requestResult.RequestDate,
                ["ServiceRequestID"] = requestResult.ServiceRequestID
            };

            // Details are added only when present and non-empty, so the output never holds an
            // empty AdditionalDetails entry.
            var err = requestResult.ExtendedErrorInformation?.AdditionalDetails;
            if (err != null && err.Any())
            {
                properties.Add("AdditionalDetails", err);
            }

            // Only the type and message are kept from the attached exception.
            if (requestResult.Exception != null)
            {
                properties.Add("Exception Type", requestResult.Exception.GetType());
                properties.Add("Exception Message", requestResult.Exception.Message);
            }

            CoRenderer.Render(properties, writer);
        }

    }
}
