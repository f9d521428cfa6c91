/*
 * Data contract reply listing drives, each one described with the same BackupLocationBrief type
 * used for backup locations.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class DriveListResponse
    {
        [DataMember]
        public List<BackupLocationBrief> DriveList { get; set; }
    }
}
