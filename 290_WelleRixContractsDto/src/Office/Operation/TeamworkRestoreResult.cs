using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of a Teamwork restore; the payload's type says where it went.
    /// </summary>
    [DataContract]
    [Serializable]
    public class TeamworkRestoreResult
    {
        [DataMember]
        public ToRestoreDestination TeamworkRestoreDestinationPayload { get; set; }
    }
}
