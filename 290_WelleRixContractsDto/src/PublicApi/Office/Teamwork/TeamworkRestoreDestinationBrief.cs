/*
 * Restore destination holding two separate objects, an HTML destination and a Teams channel
 * destination, either of which may be null.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreDestinationBrief
    {
        [DataMember]
        public TeamworkRestoreDestinationHtmlBrief TeamworkRestoreDestinationHTML { get; set; }

        [DataMember]
        public TeamworkRestoreDestinationTeamsChannelBrief TeamworkRestoreDestinationTeamsChannel { get; set; }
    }
}
