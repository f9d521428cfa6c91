/*
 * Carries an error code and optional message as a serializable data contract, and renders them as
 * one line that joins whichever of the two parts are not blank.
 */
using Lannoto.Common.Error;
using Lannoto.WindowsAgent.Contracts;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Results
{
    /// <summary>
    /// Error code and message. Message is set through its setter or through
    /// serialization.
    /// </summary>
    [DataContract]
    public class ErrorDetails
    {
        /// <summary>
        /// The code is stored as given, even if null or blank; ToString then leaves it out.
        /// </summary>
        public ErrorDetails(string errorCode)
        {
            ErrorCode = errorCode;
        }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string Message { get; set; }


        public override string ToString()
        {
            try
            {
                var messageElements = new List<string>();

                if (!string.IsNullOrWhiteSpace(ErrorCode))
                {
                    messageElements.Add(ErrorCode);
                }

                if (!string.IsNullOrWhiteSpace(Message))
                {
                    messageElements.Add(Message);
                }

                // For example, code "E1" with message "Disk full" gives "E1 - Disk full", and if
                // both are blank the result is an empty string.
                return string.Join(" - ", messageElements);
            }
            catch(Exception)
            {
                return "ERR_ERRORDETAILS_001 - An unexpected error has occurred.";
            }
        }

    }
}
