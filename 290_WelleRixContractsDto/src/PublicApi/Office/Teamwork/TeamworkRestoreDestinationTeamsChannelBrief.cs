/*
 * Teams channel restore destination: the channel name and a TeamworkRestorePermissionType value.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreDestinationTeamsChannelBrief
    {
        [DataMember]
        public string TeamsChannelName { get; set; }

        [DataMember]
        public TeamworkRestorePermissionType RestorePermissionType { get; set; }
    }
}
