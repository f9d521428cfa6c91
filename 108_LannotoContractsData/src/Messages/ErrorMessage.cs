/*
 * ErrorMessage is a serializable record of one error event, holding the VM, host, cluster, job,
 * time and severity context plus an ordered list of ErrorMessageItem entries. BuildFromException
 * walks an exception and its InnerException chain and turns each displayable level into an item. A
 * level can yield a coded "ALTERR_" message split into a key and parameters, a shown LannotoError
 * key with its arguments and resource type, or a raw message from a permitted exception type.
 * AddTopLevelItem pushes a single top-level item to the front of the list. Clone copies the record
 * with cloned items, and RenderTo writes every property into a dictionary for tracing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// Only members marked [DataMember] are serialized, so the computed ContainsLannotoErrors
    /// travels only as part of Items.
    /// </summary>
    [DataContract]
    public class ErrorMessage : IComparable<ErrorMessage>, IRenderableAsProperties
    {
        #region properties

        [DataMember] public string Guid { get; set; }

        [DataMember] public string VmGuid { get; set; }

        [DataMember] public string HostGuid { get; set; }

        [DataMember] public string HostName { get; set; }

        [DataMember] public string ClusterGuid { get; set; }

        [DataMember] public string VmName { get; set; }

        [DataMember] public string ErrorGroupGuid { get; set; }

        [DataMember] public DateTime ErrorTime { get; set; }

        [DataMember] public string ErrorTimeTz { get; set; }

        [DataMember] public int ErrorTimeOffset { get; set; }

        [DataMember] public string JobId { get; set; }

        /// <summary>
        /// BuildFromException appends outermost-first, while AddTopLevelItem inserts at index 0, so
        /// the list reads from the summary down to the innermost cause.
        /// </summary>
        [DataMember] public List<ErrorMessageItem> Items { get; set; }

        [DataMember] public ErrorMessageOperationType OperationType { get; set; }

        [DataMember] public bool VssError { get; set; }

        [DataMember] public bool VssAgentError { get; set; }

        [DataMember] public ErrorMessageSeverity Severity { get; set; }

        [DataMember] public bool HidePopup { get; set; }

        [DataMember] public bool ShareUnavailable { get; set; }

        [DataMember] public ErrorMessageBackupType ErrorMessageBackupType { get; set; }

        [DataMember] public ErrorMessageExtraDetailType ErrorMessageExtraDetailType { get; set; }

        [DataMember] public string BackupLocationId { get; set; }

        #endregion properties

        /// <summary>
        /// After construction Items is never null and ErrorTime is the local time, but the other
        /// string properties (VmGuid, HostName and the rest) start as null.
        /// </summary>
        public ErrorMessage() {
            Guid = "";
            ErrorTime = DateTime.Now;
            JobId = "";
            OperationType = ErrorMessageOperationType.Default;
            Items = new List<ErrorMessageItem>();
            VssError = false;
            VssAgentError = false;
            Severity = ErrorMessageSeverity.Error;
            HidePopup = false;
            ShareUnavailable = false;
            ErrorMessageExtraDetailType = ErrorMessageExtraDetailType.None;
            ErrorMessageBackupType = ErrorMessageBackupType.Unknown;
        }

        /// <summary>
        /// Items is appended to, never cleared, so calling this twice on one instance adds the
        /// items twice. With a null ex it only sets ErrorTime and JobId, which also ends the
        /// recursion at the bottom of the InnerException chain.
        /// </summary>
        public void BuildFromException(DateTime errorTime, Exception ex, string jobId = "")
        {
            ErrorTime = errorTime;
            JobId = jobId;

            if (ex == null)
            {
                return;
            }

            string mainError;
            var showExceptionMessage = false;
            string errorObjectTypeFullName = null;

            var errorParameters = new List<string>();

            var hide = false;
            // A missing or non-bool "LannotoHide" entry throws on the cast or lookup and is
            // swallowed, leaving hide false.
            try
            {
                // ReSharper disable once RedundantNameQualifier
                hide = ((System.Nullable<bool>) ex.Data["LannotoHide"]).GetValueOrDefault();
            }
            catch
            {
            }

            // A hidden level adds no item, but the recursion below still runs, so its inner
            // exceptions can still contribute.
            if (hide)
            {
                mainError = null;
            }
            else if (ex.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
            {
                // For example "ALTERR_DISK|^|C:|^|5" gives the key "ALTERR_DISK" with parameters
                // ["C:", "5"], and because of RemoveEmptyEntries "ALTERR_X|^||^|a" gives ["a"].
                var messageParts = ex.Message.Split(new[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries);

                switch (messageParts.Length)
                {
                    case 0:
                        mainError = ex.Message;
                        break;
                    case 1:
                        mainError = messageParts[0];
                        break;
                    default:
                        mainError = messageParts[0];
                        for (var i = 1; i < messageParts.Length; i++)
                        {
                            errorParameters.Add(messageParts[i]);
                        }

                        break;
                }
            }
            else if (ex is LannotoError lannotoExc && lannotoExc.Show)
            {
                mainError = lannotoExc.Key;

                // Arguments are copied only when the list exists and is non-empty, so the item's
                // parameter list otherwise stays empty.
                if (lannotoExc.ErrorInfo != null && lannotoExc.ErrorInfo.Arguments != null && lannotoExc.ErrorInfo.Arguments.Any())
                {
                    errorParameters.AddRange(lannotoExc.ErrorInfo?.Arguments);
                }

                // Stores the resource type as "FullName, AssemblyName" so the key can be resolved
                // against that resource type later; left null when ErrorInfo or its resource type
                // is missing.
                if (lannotoExc.ErrorInfo?.ResourceType != null)
                {
                    errorObjectTypeFullName = lannotoExc.ErrorInfo.ResourceType.FullName + ", " + System.Reflection.Assembly.GetAssembly(lannotoExc.ErrorInfo.ResourceType).GetName().Name;
                }
            } else if (CanExceptionBeDisplayed(ex)) {
                // Raw messages are flagged as system errors so ContainsLannotoErrors ignores them.
                showExceptionMessage = true;
                mainError = ex.Message;
            }
            else
            {
                mainError = null;
            }

            // Levels that are hidden or not displayable leave mainError null and contribute
            // nothing.
            if (mainError != null)
            {
                Items.Add(new ErrorMessageItem(mainError, showExceptionMessage, errorParameters, errorObjectTypeFullName));
            }

            // JobId already holds jobId here, so every inner level carries the same time and job
            // as the outermost call.
            BuildFromException(errorTime, ex.InnerException, JobId);
        }

        // some exceptions we can't show to the end user, so skip even the exception message
        public static bool CanExceptionBeDisplayed(Exception ex)
        {
            // The `is` checks also match derived types, so ArgumentNullException,
            // DivideByZeroException, OverflowException and ObjectDisposedException are suppressed
            // too; any other type, including a plain Exception, is displayed.
            return !(ex is ArgumentException
                     || ex is ArithmeticException
                     || ex is System.Data.Common.DbException
                     || ex is FormatException
                     || ex is InvalidOperationException
                     || ex is NotImplementedException
                     || ex is NotSupportedException
                     || ex is NullReferenceException
                     || ex is InvalidCastException);
        }

        #region helper method

        /// <summary>
        /// True when at least one item came from a coded or LannotoError message rather than a raw
        /// exception text; false for an empty list.
        /// </summary>
        public bool ContainsLannotoErrors {
            // If there is one item which indicates an error we have an error 
            get { return Items.Any(item => !item.SystemError); }
        }

        public void AddItemRange(IEnumerable<ErrorMessageItem> items)
        {
            Items.AddRange(items);
        }

        /// <summary>
        /// After this call exactly one item has TopLevelItem set, namely the new one at index 0.
        /// Passing Default for operationType keeps the existing OperationType instead of resetting
        /// it.
        /// </summary>
        public void AddTopLevelItem(string errorCode, ErrorMessageOperationType operationType = ErrorMessageOperationType.Default, List<string> errorParameters = null) {
            var tlvItem = new ErrorMessageItem(errorCode, errorParameters: errorParameters);

            foreach (var item in Items) {
                if (item.TopLevelItem) {
                    item.TopLevelItem = false;
                }
            }

            tlvItem.TopLevelItem = true;

            Items.Insert(0, tlvItem);

            if (operationType != ErrorMessageOperationType.Default) {
                OperationType = operationType;
            }
        }

        /// <summary>
        /// Orders by ErrorTime alone, so two messages at the same instant compare as equal whatever
        /// their other fields. other must not be null.
        /// </summary>
        public int CompareTo(ErrorMessage other)
        {
            if (ErrorTime > other.ErrorTime) return 1;
            if (ErrorTime < other.ErrorTime) return -1;
            return 0;
        }

        #endregion helper method

        /// <summary>
        /// The new instance gets its own list from the constructor, and each item is cloned into
        /// it, so changing the clone's items leaves this message unchanged.
        /// </summary>
        public ErrorMessage Clone() {
            var result = new ErrorMessage {
                Guid = Guid,
                VmGuid = VmGuid,
                VmName = VmName,
                HostGuid = HostGuid,
                HostName = HostName,
                ErrorGroupGuid = ErrorGroupGuid,
                ErrorTime = ErrorTime,
                JobId = JobId,
                OperationType = OperationType,
                VssError = VssError,
                VssAgentError = VssAgentError,
                Severity = Severity,
                HidePopup = HidePopup,
                BackupLocationId = BackupLocationId,
                ErrorMessageExtraDetailType = ErrorMessageExtraDetailType,
                ClusterGuid = ClusterGuid,
                ErrorTimeOffset = ErrorTimeOffset,
                ErrorTimeTz = ErrorTimeTz,
                ShareUnavailable = ShareUnavailable,
                ErrorMessageBackupType = ErrorMessageBackupType
            };

            foreach (var msgItem in Items) {
                result.Items.Add(msgItem.Clone());
            }

            return result;
        }

        /// <summary>
        /// Existing keys are overwritten. Items is stored as the live list rather than a copy, so
        /// later changes to the message show through the dictionary.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["Guid"] = Guid;
            props["VmGuid"] = VmGuid;
            props["HostGuid"] = HostGuid;
            props["HostName"] = HostName;
            props["ClusterGuid"] = ClusterGuid;
            props["VmName"] = VmName;
            props["ErrorGroupGuid"] = ErrorGroupGuid;
            props["ErrorTime"] = ErrorTime;
            props["ErrorTimeTz"] = ErrorTimeTz;
            props["ErrorTimeOffset"] = ErrorTimeOffset;
            props["JobId"] = JobId;
            props["Items"] = Items;
            props["OperationType"] = OperationType;
            props["VssError"] = VssError;
            props["VssAgentError"] = VssAgentError;
            props["Severity"] = Severity;
            props["HidePopup"] = HidePopup;
            props["ShareUnavailable"] = ShareUnavailable;
            props["ErrorMessageBackupType"] = ErrorMessageBackupType;
            props["ErrorMessageExtraDetailType"] = ErrorMessageExtraDetailType;
            props["BackupLocationId"] = BackupLocationId;
        }
    }

    #region enums

    /// <summary>
    /// Several names share one underlying value (Critical, ERROR, ERR and HardError all equal
    /// Error), so code cannot tell them apart, and ToString on such a value may return any of the
    /// aliased names.
    /// </summary>
    public enum ErrorMessageSeverity
    {
        Info,
        Warning,
        Error,
        // The first commit's enum ends at Error, the severity the licence and other pre-operation
        // checks set ("critical message, stop"); the controllers read it under this name.
        Critical = Error,
        // The job handler's (281) upper-case name.
        ERROR = Error,
        // The offsite server library's (264) names.
        ERR = Error,
        HardError = Error,
        SoftError = Warning,
        Information = Info,
    }

    /// <summary>
    /// Incremental is an alias with the same value as Interim, so after a round trip through
    /// serialization it cannot be told apart from Interim.
    /// </summary>
    [DataContract]
    public enum ErrorMessageBackupType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Milestone,
        [EnumMember]
        Interim,
        // The offsite server library's (264) name.
        Incremental = Interim,
    }

    /// <summary>
    /// Values combine bitwise, for example 3 means both VmHasMigratedFromHost and VirtualMachine
    /// are set.
    /// </summary>
    [Flags]
    public enum ErrorMessageExtraDetailType : byte
    {
        None = 0,
        VmHasMigratedFromHost = 1 << 0,
        /// <summary>
        /// 0x2 is the next free bit after 1 &lt;&lt; 0, which keeps each flag independent.
        /// </summary>
        VirtualMachine = 0x2
    }

#endregion enums
}
