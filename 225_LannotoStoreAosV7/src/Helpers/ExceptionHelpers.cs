/*
 * Converts an error reported by the server into a local exception. The server's message carries
 * JSON after its last "|^|" separator; that part becomes an ExceptionInfo and is logged. When the
 * server supplied a translation, a LannotoError is built from the message, translation, solution,
 * display flag, URL and support flag; otherwise the original exception is returned unchanged.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Obs.SharedContracts.Data;
using Lannoto.Common.Error;
using System;

namespace Lannoto.Store.AosV7.Helpers
{
    public static class ExceptionHelpers
    {
        public static Exception ExtractAndLogServerException(Exception serverException)
        {
            var realExceptionMessage = serverException.Message;

            const string typeSeparator = "|^|";
            // For "failure|^|{json}" the cut starts just after the separator, so only "{json}" is
            // deserialised.
            int cutIndex = realExceptionMessage.LastIndexOf(typeSeparator) + typeSeparator.Length;

            var exceptionInfo = JsonSerializerHelper
                .DeserializeFromString<ExceptionInfo>(realExceptionMessage.Substring(cutIndex, realExceptionMessage.Length - cutIndex));

            Tracer.Info($"Server exception {exceptionInfo.Message} : {exceptionInfo.Translation}");

            if (exceptionInfo.Translation != null)
            {
                var errorInfo = new FixedErrorInfo()
                {
                    Message = exceptionInfo.Translation,
                    Solution = exceptionInfo.Solution,
                    Show = exceptionInfo.Show,
                    Url = exceptionInfo.Url,
                    TechSupportEnabled = exceptionInfo.TechnicalSupport
                };

                return new LannotoError(new ErrorInfo(exceptionInfo.Message, errorInfo));
            }

            return serverException;
        }
    }
}
