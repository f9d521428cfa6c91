/*
 * A data contract that carries the identifier of the last successful backup.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts;

namespace Lannoto.Providers.Deduplication.Data
{
    [DataContract]
    public class LastSuccessfulBackupInfo
    {
        [DataMember]
        public Guid LastSuccessfulBackupId;
    }
}
