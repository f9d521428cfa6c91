/*
 * Error record of code, message and severity whose ToString joins the non-blank parts with " - "
 * and never throws.
 */
using System;
using System.Collections.Generic;

using WelleRix.Sdk.Contracts.Enums.Results;

namespace WelleRix.Sdk.Contracts.Data.Results
{
    // Error Details
    public class ErrorDetails
    {
        public ErrorDetails(string errorCode, string message, ErrorSeverity severity)
        {
            ErrorCode = errorCode;
            Message = message;
            Severity = severity;
        }

        public string ErrorCode { get; set; }

        public string Message { get; set; }

        public ErrorSeverity Severity { get; set; }

        public override string ToString()
        {
            try
            {
                var errorMsg = new List<string>();

                // With aliases sharing a value (Info and Minor), Enum.GetName may return either
                // name.
                try { errorMsg.Add(Enum.GetName(typeof(ErrorSeverity), Severity)); } catch (Exception) { }
                // Blank parts are skipped: Critical, E1, "Disk full" gives "Critical - E1 - Disk
                // full"; with no code it gives "Critical - Disk full".
                if (!string.IsNullOrWhiteSpace(ErrorCode)) errorMsg.Add(ErrorCode);
                if (!string.IsNullOrWhiteSpace(Message)) errorMsg.Add(Message);

                return string.Join(" - ", errorMsg.ToArray());
            }
            catch (Exception)
            {
                return "ERR_ERRORDETAILS_001 - An unexpected error has occurred.";
            }
        }
    }
}
