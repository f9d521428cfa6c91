/*
 * Groups the settings for a retention run. RetentionPolicies maps string keys to int values, and
 * CutoffOverrides holds an array of RetentionParameters. The other members give the location to
 * restore from, the root folder name, a Remote flag and the RetentionType.
 */
using Lannoto.Contracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class RetentionV7Parameters : BaseOperationParameters
    {
        [DataMember]
        public Dictionary<String, int> RetentionPolicies;

        [DataMember]
        public RetentionParameters[] CutoffOverrides;

        [DataMember]
        public BackupLocation RestoreFromLocation { get; set; }

        [DataMember]
        public String RootFolderName { get; set; }

        [DataMember]
        public bool Remote;

        [DataMember]
        public RetentionType RetentionType;
    }
}
