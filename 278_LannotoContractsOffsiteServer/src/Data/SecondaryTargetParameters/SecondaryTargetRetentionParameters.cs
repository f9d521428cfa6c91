using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
    /// <summary>
    /// This type carries a DataContract attribute, like its siblings, so its DataMember attributes
    /// are serialized with the base type's members.
    /// </summary>
    [DataContract]
    public class SecondaryTargetRetentionParameters : BaseSecondaryTargetParameters
    {
        [DataMember]
	    public RetentionParameters[] CutoffOverrides { get; set; }

        /// <summary>
        /// Maps a string key to an integer retention value.
        /// </summary>
        [DataMember]
        public Dictionary<string, int> RetentionPolicies { get; set; }

        [DataMember]
        public RetentionType RetentionType { get; set; }
    }
}
