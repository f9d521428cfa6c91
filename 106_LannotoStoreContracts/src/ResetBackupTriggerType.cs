using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// ResetBackupTriggerType reasons to be tracked.
    /// Important: New norms can be added at the end and not in the middle because ResetBackupTriggerType is used as int while serializing
    /// </summary>
    [DataContract]
    public enum ResetBackupTriggerType
    {
        /// <summary>
        /// Starts at 1, so a default 0 value means no trigger type was set.
        /// </summary>
        [EnumMember]
        Manually = 1,
        [EnumMember]
        Detected,
        // Appended for the job handler (281): a reset that runs once the backup has completed.
        [EnumMember]
        AfterCompletion,
    }
}
