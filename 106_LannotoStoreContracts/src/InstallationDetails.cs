/*
 * Serializable record of an installation's id and partition target location. RenderTo writes both
 * through the indexer, overwriting existing keys.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class InstallationDetails : IRenderableAsProperties
    {
        [DataMember]
        public Guid Id;

        [DataMember]
        public Partition.TargetLocations TargetLocation;

        public void RenderTo(IDictionary<string, object> props)
        {
            props["Id"] = Id;
            props["TargetLocation"] = TargetLocation;
        }
    }
}
