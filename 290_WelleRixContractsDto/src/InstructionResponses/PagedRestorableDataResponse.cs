/*
 * Paged reply listing PagedRestorableData records; its backup location and datastore collections
 * come from RestorableDataResponseBase.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class PagedRestorableDataResponse : RestorableDataResponseBase
    {
        public PagedRestorableDataResponse():base()
        {
            // Also fills the inherited BackupLocations list and Datastores dictionary, so every
            // collection starts empty rather than null.
            RestorableDataList = new List<PagedRestorableData>();
            BackupLocations = new List<BackupLocationBrief>();
            Datastores = new Dictionary<string, List<string>>();
        }
        [DataMember]
        public List<PagedRestorableData> RestorableDataList { get; set; }
    }
}
