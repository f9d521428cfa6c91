using System;
using Lannoto.Common.Error;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Obs.SharedContracts.Data;
using Lannoto.Resources.Strings;
using Lannoto.Base.Utilities.DataSerializers;


namespace Lannoto.Provider.Deduplication.Utils
{
    /// <summary>
    /// Fills exception Data with translated error text from the Exceptions resources and packs it
    /// into a message the client can split on "|^|".
    /// </summary>
    public static class ExceptionHelpers
    {

        /// <summary>
        /// Adds the information about the error to the exception.
        /// </summary>
        /// <param name="ex">The Exception.</param>
        public static void AddErrorInfoToException(Exception ex)
        {
            // Any failure here is swallowed, and entries added before it stay. Data.Add throws on
            // an existing key, so a second call on the same exception stops at its first Add.
            try
            {
                if (ex is LannotoError)
                {
                    // An LannotoError carries its own resolved info, so no "Key" entry is added
                    // for it. Calling ToString on a bool gives "True" or "False".
                    var errorInfo = ((LannotoError)ex).ResolvedErrorInfo;
                    ex.Data.Add("Translation", errorInfo.Message);
                    ex.Data.Add("_SOL", errorInfo.Solution);
                    ex.Data.Add("_URL", errorInfo.Url);
                    ex.Data.Add("_TS", errorInfo.TechSupportEnabled.ToString());
                    ex.Data.Add("_SHOW", errorInfo.Show.ToString());
                }
                else
                // It will be like: "Key|^|{1}...{2}". 
                // Split and separate the parts: First is the key like "TranslationKey_EntityAlreadyLocked", the rest are the params to be used in the translation string.
                {
                    // Example: "Key|^|a|^|b" splits to ["Key", "a", "b"], so the resource text
                    // gets "a" as {0} and "b" as {1}. A message without the separator gives just
                    // the key and no parameters.
                    string[] errorInfo = ex.Message.Split(new string[] { "|^|" }, StringSplitOptions.None);
                    object[] replaceData = new object[errorInfo.Length - 1];
                    Array.Copy(errorInfo, 1, replaceData, 0, errorInfo.Length - 1);
                    ex.Data.Add("Key", errorInfo[0]);
                    // GetString returns null for a missing resource, and each missing entry is
                    // simply not added.
                    string value = Exceptions.ResourceManager.GetString(errorInfo[0]);
                    if (value != null)
                    {
                        // string.Format throws if the text references more parameters than were
                        // passed; the catch then leaves the remaining keys unset.
                        ex.Data.Add("Translation", string.Format(value, replaceData));
                    }
                    string sol = Exceptions.ResourceManager.GetString(errorInfo[0] + "_SOL");
                    if (sol != null)
                    {
                        ex.Data.Add("_SOL", sol);
                    }
                    string url = Exceptions.ResourceManager.GetString(errorInfo[0] + "_URL");
                    if (url != null)
                    {
                        ex.Data.Add("_URL", url);
                    }
                    string ts = Exceptions.ResourceManager.GetString(errorInfo[0] + "_TS");
                    if (ts != null)
                    {
                        ex.Data.Add("_TS", ts);
                    }
                    string show = Exceptions.ResourceManager.GetString(errorInfo[0] + "_SHOW");
                    if (show != null)
                    {
                        ex.Data.Add("_SHOW", show);
                    }
                }
                // Do the recursivity for each inner exception.
                if (ex.InnerException != null)
                {
                    // This call runs in its own try, so a failure in an inner exception keeps the
                    // entries of this one.
                    AddErrorInfoToException(ex.InnerException);
                }
            }
            catch
            {
                // No c'est grave, nothing to do here.
            }
        }

        /// <summary>
        /// Builds an Exception that will be sent to the client. Has a string Message, which actually has a serialized ExceptionInfo object.
        /// </summary>
        /// <param name="serverException">The exception from the server.</param>
        /// <returns>The resulting exception.</returns>
        public static Exception BuildExceptionForClient(Exception serverException)
        {
            // When it is an error code that can be displayed, or when it is an LannotoError
            if ((serverException != null && serverException.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && ErrorMessage.CanExceptionBeDisplayed(serverException)) ||
                serverException is LannotoError)
            {
                // This must run first, because the Data reads below depend on it. Missing keys
                // read as null.
                AddErrorInfoToException(serverException);

                bool containsErrorInfo = false;
                var message = (string)serverException?.Data["Key"];  // the exception code is the key without translated params: "TranslationKey_EntityAlreadyLocked"
                if (serverException is LannotoError serverLannotoError)
                {
                    // An LannotoError has no "Key" in Data, so the message becomes the serialized
                    // ErrorInfo, and ContainsErrorInfo tells the client to read it that way.
                    message = JsonSerializerHelper.SerializeToString(serverLannotoError.ErrorInfo);
                    containsErrorInfo = true;
                }

                // And now serialize the ExceptionInfo...
                var exceptionInfo = new ExceptionInfo()
                {
                    Type = serverException.GetType().ToString(),        // "System.Exception"
                    Message = message,                                  // "TranslationKey_EntityAlreadyLocked"
                    ContainsErrorInfo = containsErrorInfo,
                    Translation = (string)serverException?.Data["Translation"],   // "O Repositório está em uso neste momento, tente mais tarde."
                    Solution = (string)serverException?.Data["_SOL"],
                    Url = (string)serverException?.Data["_URL"],
                    TechnicalSupport = (string)serverException?.Data["_TS"] == "1" || string.Equals((string)serverException?.Data["_TS"], "true", StringComparison.OrdinalIgnoreCase),
                    Show = (string)serverException?.Data["_SHOW"] != "0" && !string.Equals((string)serverException?.Data["_SHOW"], "false", StringComparison.OrdinalIgnoreCase)
                };

                // In the ExceptionInfo above, a missing _TS means no technical support and a
                // missing _SHOW means shown. The case-insensitive checks also accept the "True" or
                // "False" written for an LannotoError.
                var serializer = new JsonSerializer();
                string serializedExceptionInfo = serializer.Serialize(exceptionInfo, false);

                // Need to keep the serverException.Message, because it is an ALTERR, which goes to OBS Client as an Ex.Message, and do its validations, to show the error code or not (we use the original message). We concatenate here the original Exception message and the data for "Message2" in OBS Client.
                return new Exception(serverException.Message + "|^|" + serializedExceptionInfo);
            }
            // Non-displayable exceptions, and null, are returned unchanged.
            return serverException;
        }

        /// <summary>
        /// Creates a new ExceptionInfo object from one error code.
        /// </summary>
        /// <param name="errorCode">The code of the error.</param>
        /// <returns>The ExceptionInfo object.</returns>
        public static ExceptionInfo CreateExInfoFromErrorCode(string errorCode)
        {
            // Only "1" enables technical support and only "0" hides the error; "true" and "false"
            // are not recognized here. A missing resource leaves the text fields null.
            return new ExceptionInfo
            {
                Message = errorCode,
                Translation = Exceptions.ResourceManager.GetString(errorCode),
                Solution = Exceptions.ResourceManager.GetString(errorCode + "_SOL"),
                Url = Exceptions.ResourceManager.GetString(errorCode + "_URL"),
                TechnicalSupport = Exceptions.ResourceManager.GetString(errorCode + "_TS") == "1",
                Show = Exceptions.ResourceManager.GetString(errorCode + "_SHOW") != "0"
            };
        }
    }
}
