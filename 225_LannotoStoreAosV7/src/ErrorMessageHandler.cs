/*
 * Helpers for error messages. One builds an ErrorMessage from an exception and then sets its
 * operation type, severity and popup flag. The other serializes a list of messages with
 * DataContractSerializer and returns the XML bytes as a base64 string.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Store.AosV7
{
    public class ErrorMessageHandler
    {        
        public static ErrorMessage BuildFromException(System.DateTime errorTime, System.Exception ex, string jobId = "",
            ErrorMessageOperationType errorMessageOperationType = ErrorMessageOperationType.Default,
            ErrorMessageSeverity severity = ErrorMessageSeverity.Error, bool hidePopup = false)
        {
            var errorMessage = new ErrorMessage();
            // The exception fills the message first, and the three assignments after it override
            // whatever that step set.
            errorMessage.BuildFromException(errorTime, ex, jobId);
            errorMessage.OperationType = errorMessageOperationType;
            errorMessage.Severity = severity;
            errorMessage.HidePopup = hidePopup;
            return errorMessage;
        }

        public static string ConvertToBase64String(List<ErrorMessage> errorMessages)
        {
            using (var memstream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(List<ErrorMessage>));
                serializer.WriteObject(memstream, errorMessages);
                // The stream is rewound after writing, because WriteObject leaves the position at
                // the end.
                memstream.Seek(0, SeekOrigin.Begin);
                var bytes = new byte[memstream.Length];
                // A MemoryStream read over its full length returns every byte in one call.
                memstream.Read(bytes, 0, bytes.Length);
                return System.Convert.ToBase64String(bytes, 0, bytes.Length);                
            }
        }
    }
}
