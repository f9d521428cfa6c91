/*
 * Serializable pair of the last successful backup's id and its milestone time. It is rendered into
 * trace properties through the indexer, so existing keys are overwritten.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class LastSuccessfulBackupInfo : IRenderableAsProperties
    {
        [DataMember]
        public Guid LastSuccessfulBackupId;
        [DataMember]
        public DateTime LastSuccessfulMilestone;

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(LastSuccessfulBackupId)] = LastSuccessfulBackupId;
            props[nameof(LastSuccessfulMilestone)] = LastSuccessfulMilestone;
        }
    }
}
