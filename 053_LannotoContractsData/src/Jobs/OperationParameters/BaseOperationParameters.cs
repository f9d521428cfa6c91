using Lannoto.Contracts.DataBehaviors;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Every parameter type sent as this base type must be listed as a KnownType. Without it the
    /// DataContract serializer rejects the derived type when it is sent over the wire.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BackupParameters))]
    [KnownType(typeof(RestoreParameters))]
    [KnownType(typeof(OffsiteCopyParameters))]
    [KnownType(typeof(OffsiteRestoreParameters))]
    [KnownType(typeof(RetentionParameters))]
    [KnownType(typeof(InstantBootParameters))]
    public class BaseOperationParameters
    {
        /// <summary>
        /// Max amount of time a job can run for. Takes precedence over all other timestamps for the job.
        /// If any operation begins after this time, it should not run and should skip instead. If a defrag 
        /// or other maintenance work occurs after this time it should not run.
        /// </summary>
        [DataMember]
        public DateTime? MaxDurationTimestamp;
    }
}
