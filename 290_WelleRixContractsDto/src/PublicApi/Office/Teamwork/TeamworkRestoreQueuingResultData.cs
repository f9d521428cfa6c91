/*
 * Result of queuing a teamwork restore, naming the source through a TeamworkIdentifierBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreQueuingResultData
    {
        [DataMember]
        public TeamworkIdentifierBrief SourceTeamworkIdentifier { get; set; }
    }
}
