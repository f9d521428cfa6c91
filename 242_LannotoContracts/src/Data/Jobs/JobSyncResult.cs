/*
 * Serializable result that pairs a list of ResetFlag values with a list of job id strings; neither
 * list is initialized here.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public class JobSyncResult
    {
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }

        [DataMember]
        public List<String> JobIds { get; set; }
    }
}
