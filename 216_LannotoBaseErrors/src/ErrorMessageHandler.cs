using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;


namespace Lannoto.Base.Errors
{
    /// <summary>
    /// Maps job kinds to error categories, converts lists of error records to base64 text and back,
    /// and decides whether an error needs a popup.
    /// </summary>
    public static class ErrorMessageHandler
    {
        public static ErrorMessageOperationType ConvertJobTypeToErrorType(JobType jobType)
        {
            // A missing job type maps to None, the same as an unlisted operation.
            if (jobType == null)
            {
                return ErrorMessageOperationType.None;
            }
            switch (jobType.OperationType)
            {
                case JobOperationType.Backup:
                    return ErrorMessageOperationType.Backup;

                case JobOperationType.Export:
                    return ErrorMessageOperationType.Export;

                case JobOperationType.Copy:
                    return ErrorMessageOperationType.Copy;

                case JobOperationType.Move:
                    return ErrorMessageOperationType.Move;

                case JobOperationType.Clone:
                    return ErrorMessageOperationType.Clone;

                case JobOperationType.BlueTape:
                    return ErrorMessageOperationType.BlueTape;

                // Both restore kinds report under the single Restore category.
                case JobOperationType.Restore:
                case JobOperationType.DatastoreExtendedRestore:
                    return ErrorMessageOperationType.Restore;

                case JobOperationType.Import:
                    return ErrorMessageOperationType.Import;

                case JobOperationType.Scan:
                    return ErrorMessageOperationType.Scan;

                case JobOperationType.BlueTapeRestore:
                    return ErrorMessageOperationType.BlueTapeRestore;

                case JobOperationType.Datastore:
                    return ErrorMessageOperationType.Datastore;

                case JobOperationType.OffSiteSynchronisation:
                    return ErrorMessageOperationType.OffSiteSynchronisation;

                case JobOperationType.Infrastructure:
                    return ErrorMessageOperationType.Infrastructure;

                case JobOperationType.FileLevelRestore:
                    return ErrorMessageOperationType.FileLevelRestore;

                default:
                    return ErrorMessageOperationType.None;
            }
        }

        /// <summary>
        /// These codes never need a popup. SendUiCallbackMessage locks this list while it searches
        /// it.
        /// </summary>
        public static List<string> ErrorMessageCodesThatDoNotNeedUiCallback =
            new List<string>()
                             {
                                "ALTERR_SPECIAL_BACKUP_CONTROLLER_1000",
                                "ALTERR_BASEBACKUPCONTROLLER_006",
                                "ALTERR_BASEBACKUPCONTROLLER_007",
                                "ALTERR_BASEBACKUPCONTROLLER_008",
                                "ALTERR_BASEBACKUPCONTROLLER_009",
                                "ALTERR_OFFSITEBACKUPCONTROLLER_029",
                                "ALTERR_OFFSITEBACKUPCONTROLLER_031",
                                "ALTERR_BASEBACKUPCONTROLLER_017",
                                "ALTERR_HYPERVBACKUPCONTROLLER_005"
                             };

        public static string ConvertToBase64String(List<ErrorMessage> errorMessages)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<ErrorMessage>));

                serializer.WriteObject(memoryStream, errorMessages);

                // WriteObject leaves the position at the end, so without rewinding, Read would
                // copy nothing and the result would be empty.
                memoryStream.Seek(0, SeekOrigin.Begin);
                // The cast to int limits the serialized payload to int.MaxValue bytes.
                byte[] data = new byte[(int)memoryStream.Length];

                memoryStream.Read(data, 0, data.Length);
                return Convert.ToBase64String(data, 0, data.Length);
            }
        }

        /// <summary>
        /// This reverses ConvertToBase64String and needs the same DataContract type,
        /// List&lt;ErrorMessage&gt;. Input that is not valid base64 throws FormatException, and
        /// null throws ArgumentNullException.
        /// </summary>
        public static List<ErrorMessage> ConvertFromBase64String(string errorMessages)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] data = Convert.FromBase64String(errorMessages);

                memoryStream.Write(data, 0, data.Length);

                // Rewind after Write, or ReadObject would start at the end of the stream.
                memoryStream.Seek(0, SeekOrigin.Begin);
                DataContractSerializer contractSerializer = new DataContractSerializer(typeof(List<ErrorMessage>));

                return (List<ErrorMessage>)contractSerializer.ReadObject(memoryStream);
            }
        }

        public static ErrorMessage BuildFromException(
            DateTime errorTime,
            Exception ex,
            string jobId = "",
            ErrorMessageOperationType errorMessageOperationType = ErrorMessageOperationType.None,
            ErrorMessageSeverity severity = ErrorMessageSeverity.Error,
            bool hidePopup = false)
        {
            ErrorMessage singleError = new ErrorMessage();

            // The category, severity and popup flag are set after BuildFromException, so they
            // override anything it assigns to them.
            singleError.BuildFromException(errorTime, ex, jobId);

            singleError.OperationType = errorMessageOperationType;
            singleError.Severity = severity;
            singleError.HidePopup = hidePopup;
            return singleError;
        }

        // check whether the error should be sent to the UI to be displayed
        public static bool SendUiCallbackMessage(ErrorMessage error)
        {
            // HidePopup wins over the item codes, so those codes are not checked.
            if (error.HidePopup)
            {
                return false;
            }
            // A single item whose code is in the suppression list hides the whole error, even if
            // other items would need a popup. An error with no items gets a popup unless HidePopup
            // is set.
            foreach (var errorMessageItem in error.Items)
            {
                // The lock only keeps this read consistent with other code that locks the same
                // public list before changing it.
                lock (ErrorMessageCodesThatDoNotNeedUiCallback)
                {
                    if (ErrorMessageCodesThatDoNotNeedUiCallback.Contains(errorMessageItem.ErrorCode))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
