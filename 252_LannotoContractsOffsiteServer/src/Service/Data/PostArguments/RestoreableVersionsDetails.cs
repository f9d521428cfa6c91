/*
 * Request argument holding a list of cluster and virtual machine identifiers. The list is stored
 * by reference, so later changes by the caller show up here. The empty constructor leaves it null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class RestoreableVersionsDetails
    {
        public RestoreableVersionsDetails()
        {
        }

        public RestoreableVersionsDetails(List<ClusterVmIdentifier> clusterVmIdentifiers)
        {
            this.ClusterVmIdentifiers = clusterVmIdentifiers;
        }

        [DataMember]
        public List<ClusterVmIdentifier> ClusterVmIdentifiers { get; set; }
    }
}
