using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;

namespace Lannoto.Contracts.Data.Messages
{
    #region Error Severity Codes

    /// <summary>
    /// Numeric values travel over WCF, so existing numbers must not be changed or reused.
    /// </summary>
    public enum ErrorMessageOperationType
    {
        Default = 0,
        BackupError = 1,
        RestoreError = 2,
        OffsiteCopyError = 3,
        OffsiteRestoreError = 4,
        RetentionError = 5,
        RollbackError = 6,
        VerificationError = 7,
        RemoteExecutorError = 8,
        WcfCommunicationError = 9,
        DedupRebuildError = 10,
        InstantBootError = 11,
        ReverseSeedError = 12,
        SeedImportError = 13,
        DataVerificationError = 14,
        RdfOptimizationError = 15,
        DiskRestoreError = 16,
        HostDisconnectedError = 17,
        ConfigBackupError = 18,
        // The replica operations of replication, numbered as in the Lannoto.Contracts.Data copy.
        ReplicationBootError = 50,
        ReplicationMakeLiveError = 51,
        ReplicationSwitchOffError = 52
    }

    #endregion

    #region Supporting Enums

    public enum ErrorMessageSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }

    #endregion

    /// <summary>
    /// Serialized with DataContract; members must stay compatible with older clients that exchange
    /// these messages.
    /// </summary>
    [DataContract]
    public class ErrorMessage : IComparable<ErrorMessage>
    {
        #region Properties

        /// <summary>
        /// This is used to clear the error message once it has been resolved by closing the warning notification
        /// </summary>
        [DataMember]
        public string Guid { get; set; }
        
        [DataMember]
        public string VmGuid { get; set; }
        
        /// <summary>
        /// This is added as VmName may get sent under odd circumstances from older code, which would
        /// break things when serving up older non-BA versions via the web console
        /// </summary>
        [DataMember]
        public string VmName { get; set; }
        
        [DataMember]
        public string ErrorGroupGuid { get; set; }

        [DataMember]
        public DateTime ErrorTime { get; set; }

        /// <summary>
        /// Timezone of with offset(s06:42)
        /// </summary>
        [DataMember]
        public string ErrorTimeTz { get; set; }
        
        [DataMember]
        public int ErrorTimeOffset { get; set; }
        
        [DataMember]
        public string JobId { get; set; }
        
        [DataMember]
        public List<ErrorMessageItem> Items { get; set; }

        [DataMember]
        public ErrorMessageOperationType OperationType { get; set; }

        [DataMember]
        public bool VssError { get; set; }

        [DataMember]
        public bool VssAgentError { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        [DataMember]
        public bool HidePopup { get; set; }

        [DataMember]
        public bool ShareUnavailable { get; set; }

        /// <summary>
        /// This must remain nullable for backwards compatibility with older client versions
        /// </summary>
        /// <remarks>This is only used GUI side, so not bothered about the name being different</remarks>
        [DataMember]
        public string HostGuid { get; set; }

        /// <summary>
        /// This must remain nullable for backwards compatibility with older client versions
        /// </summary>
        /// <remarks>This is only used GUI side, so not bothered about the name being different</remarks>
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string ClusterGuid { get; set; }

        [DataMember]
        public ErrorMessageExtraDetailType ErrorMessageExtraDetailType { get; set; }


        #region Transitional Properties

        /// <summary>
        /// This is used to group messages by errors to remove overlapping information
        /// </summary>
        [DataMember]
        public string BackupLocationId { get; set; }

        #endregion

        #endregion

        #region Constructor

        public ErrorMessage()
        {
            this.Guid = string.Empty;
            // Local time by default; BuildFromException replaces it with the time passed in.
            this.ErrorTime = DateTime.Now;
            this.JobId = string.Empty;
            this.OperationType = ErrorMessageOperationType.Default;
            this.Items = new List<ErrorMessageItem>();
            this.VssError = false;
            this.VssAgentError = false;
            // New messages default to the Error severity.
            this.Severity = ErrorMessageSeverity.Error;
            this.HidePopup = false;
            this.ShareUnavailable = false;

            ErrorMessageExtraDetailType = ErrorMessageExtraDetailType.None;
        }

        #endregion
        #region BuildFromException

        /// <summary>
        /// Takes an exception and builds up the list of errors to be displayed to the user
        /// </summary>
        /// <param name="ex">Exception to use to build error message</param>
        /// <param name="jobId">The id of the job which was running when this exception happened</param>
        public void BuildFromException(DateTime errorTime, Exception ex, string jobId = "")
        {
            this.ErrorTime = errorTime;
            this.JobId = jobId;

            if (ex == null)
            {
                return;
            }

            string exMessage = null;
            bool displayMessage = false;
            List<string> errorParameters = new List<string>();

            bool hideError = false;

            try
            {
                // A "LannotoHide" entry of true in Data suppresses this exception's item but still
                // walks its inner exceptions; the catch covers Data implementations that throw.
                hideError = ex.Data["LannotoHide"] as bool? ?? false;
            }
            catch { }

            if (hideError)
            {
                exMessage = null;
            }
            else if (ex.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
            {
                // RemoveEmptyEntries means empty parameters between separators are dropped,
                // shifting later ones down.
                string[] exParts = ex.Message.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries);

                switch (exParts.Length)
                {
                    case 0:
                        exMessage = ex.Message;
                        // Should never really get here but just in case
                        break;

                    case 1:
                        exMessage = exParts[0];
                        break;

                    default:
                        exMessage = exParts[0];
                        for (int a = 1; a < exParts.Length; a++)
                        {
                            errorParameters.Add(exParts[a]);
                        }

                        break;
                }
            }
            else if (CanExceptionBeDisplayed(ex))
            {
                // Plain exception text is kept only for types that pass the filter below and is
                // marked as a system error.
                displayMessage = true;
                exMessage = ex.Message;
            }
            else
            {
                exMessage = null;
            }

            if (exMessage != null)
            {
                this.Items.Add(new ErrorMessageItem(exMessage, displayMessage, errorParameters));
            }
            
            // The job id is passed on so every inner exception shares it.
            BuildFromException(errorTime, ex.InnerException, this.JobId);
        }

        /// <summary>
        /// Programming-error exception types are filtered out so that their text is not shown to
        /// users.
        /// </summary>
        public static bool CanExceptionBeDisplayed(Exception ex)
        {
            if (ex is ArgumentException || ex is ArithmeticException || ex is System.Data.Common.DbException ||
                ex is FormatException || ex is InvalidOperationException || ex is NotImplementedException ||
                ex is NotSupportedException || ex is NullReferenceException)
            {
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// True when any item came from a coded error rather than raw exception text.
        /// </summary>
        public bool ContainsLannotoErrors
        {
            get
            {
                return this.Items.Any(item => !item.SystemError);
            }
        }

        #region Methods

        public void AddItemRange(IEnumerable<ErrorMessageItem> items)
        {
            this.Items.AddRange(items);
        }

        /// <summary>
        /// The new item goes to the front and becomes the only top-level item; any earlier
        /// top-level flag is cleared.
        /// </summary>
        public void AddTopLevelItem(string errorCode, 
			ErrorMessageOperationType operationType = ErrorMessageOperationType.Default, 
			List<string> errorParameters = null)
        {
            ErrorMessageItem item = new ErrorMessageItem(errorCode, false, errorParameters);

            foreach (ErrorMessageItem itemInList in this.Items)
            {
                if (itemInList.TopLevelItem)
                {
                    itemInList.TopLevelItem = false;
                }
            }

            item.TopLevelItem = true;

            this.Items.Insert(0, item);

            // Default leaves the current operation type unchanged, so it cannot be used to reset
            // it.
            if (operationType != ErrorMessageOperationType.Default)
            {
                this.OperationType = operationType;
            }
        }

        /// <summary>
        /// Orders by ErrorTime only; a null other throws.
        /// </summary>
        public int CompareTo(ErrorMessage other)
        {
            if (this.ErrorTime > other.ErrorTime)
            {
                return 1;
            }
            else if (this.ErrorTime < other.ErrorTime)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Deep copy: items and their parameter lists are new objects, so editing the clone leaves
        /// the original untouched.
        /// </summary>
        public ErrorMessage Clone()
        {
            ErrorMessage msg = new ErrorMessage()
            {
                Guid = this.Guid,
                VmGuid = this.VmGuid,
                VmName = this.VmName,
                HostGuid = this.HostGuid,
                HostName = this.HostName,
                ErrorGroupGuid = this.ErrorGroupGuid,
                ErrorTime = this.ErrorTime,
                JobId = this.JobId,
                OperationType = this.OperationType,
                VssError = this.VssError,
                VssAgentError = this.VssAgentError,
                Severity = this.Severity,
                HidePopup = this.HidePopup,
                BackupLocationId = this.BackupLocationId,
                ErrorMessageExtraDetailType = this.ErrorMessageExtraDetailType,
                ClusterGuid = this.ClusterGuid,
                ErrorTimeOffset = this.ErrorTimeOffset,
                ErrorTimeTz  = this.ErrorTimeTz ,
                ShareUnavailable = this.ShareUnavailable
            };

            foreach (ErrorMessageItem item in this.Items)
            {
                msg.Items.Add(item.Clone());
            }

            return msg;
        }
        #endregion
    }
}
