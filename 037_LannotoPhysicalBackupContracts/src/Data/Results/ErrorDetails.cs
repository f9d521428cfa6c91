using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Results
{
    [DataContract]
    /// <summary>
    ///     For the different features we use Lannoto.Common.Error.ErrorCode. Within the PhysicalBackup code base we have
    ///     numerous classes with Exception hierarchies which go as deep as 6 levels within. For each of these Exceptions a
    ///     new ErrorCode is created which clutters the ErrorCode class.
    ///     In most of these cases we NEVER handle the Exceptions based on the ErrorCodes, hence the need for a bunch of
    ///     additional ErrorCodes is considered redundant.
    ///     Some of these exceptions do not have a pre-defined ErrorCode associated with it. In such cases, an ErrorCode is
    ///     always required. Hence the need to use string literals is considered a cleaner approach.
    /// </summary>
    public class ErrorDetails
    {
        public ErrorDetails(string errorCode)
        {
            ErrorCode = errorCode;
        }

        [DataMember]
        public string ErrorCode { get; set; }

        /// <summary>
        /// The constructor never sets Message, so it is null until it is assigned or
        /// deserialization fills it.
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Only non-blank parts are joined, so a code "E1" with message "Boom" gives "E1 - Boom",
        /// and a code alone gives just "E1" with no separator.
        /// </summary>
        public override string ToString()
        {
            try
            {
                List<string> toStrings = new List<string>();

                if (!string.IsNullOrWhiteSpace(ErrorCode))
                    toStrings.Add(ErrorCode);

                if (!string.IsNullOrWhiteSpace(Message))
                    toStrings.Add(Message);

                // Both parts blank yields an empty string rather than null.
                return string.Join(" - ", toStrings.ToArray());
            }
            catch (Exception)
            {
                // Any failure while formatting falls back to this fixed text, so ToString never
                // throws.
                return "ERR_ERRORDETAILS_001 - An unexpected error has occurred.";
            }
        }
    }
}
