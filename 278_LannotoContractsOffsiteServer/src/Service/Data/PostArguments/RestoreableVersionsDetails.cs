/*
 * Data contract carrying a list of cluster VM identifiers; the parameterless constructor leaves
 * the list null, while the other stores the caller's list reference as is.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class RestoreableVersionsDetails
    {
        public RestoreableVersionsDetails() {}

        public RestoreableVersionsDetails(List<ClusterVmIdentifier> clusterVmIdentifiers)
        {
            this.ClusterVmIdentifiers = clusterVmIdentifiers;
        }

        [DataMember]
        public List<ClusterVmIdentifier> ClusterVmIdentifiers { get; set; }
    }
}
