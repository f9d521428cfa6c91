/*
 * Unpaged restorable record: the base fields plus every version timestamp as one flat list.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class RestorableData : RestorableDataBase
    {
        public RestorableData()
        {
            // The name starts empty rather than null, and both lists start empty.
            VirtualMachineName = "";
            Versions = new List<DateTime>();
            VersionDetails = new List<RestorableDataVersionDetails>();
        }
        [DataMember]
        public List<DateTime> Versions { get; set; }
    }
}
