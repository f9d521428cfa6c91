/*
 * Data contract reply carrying a list of backup location briefs; the list stays null until a
 * sender sets it.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class BackupLocationListResponse
    {
        [DataMember]
        public List<BackupLocationBrief> BackupLocationList { get; set; }
    }
}
