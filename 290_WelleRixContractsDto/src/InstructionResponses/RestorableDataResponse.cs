/*
 * Reports restorable data together with backup locations and a map from string keys to string
 * lists for datastores. The base class holds the locations and the map, and the derived class adds
 * the list of restorable data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;

namespace WelleRix.Contracts.Dto.InstructionResponses
{

    [DataContract]
    [System.Serializable]
    public class RestorableDataResponse : RestorableDataResponseBase
    {
        /// <summary>
        /// Also fills the base class members, because the base has no constructor of its own, so a
        /// bare base instance leaves them null.
        /// </summary>
        public RestorableDataResponse()
        {
            RestorableDataList = new List<RestorableData>();
            BackupLocations = new List<BackupLocationBrief>();
            Datastores = new Dictionary<string, List<string>>();
        }
        [DataMember]
        public List<RestorableData> RestorableDataList { get; set; }
    }

    [DataContract]
    [System.Serializable]
    public class RestorableDataResponseBase
    {
        [DataMember]
        public List<BackupLocationBrief> BackupLocations { get; set; }
        [DataMember]
        public Dictionary<string, List<string>> Datastores { get; set; }
    }
}
