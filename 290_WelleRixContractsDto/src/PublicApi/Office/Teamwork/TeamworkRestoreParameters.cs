/*
 * One source and destination pair in a teamwork restore request. Both sides are Required, so
 * validation fails if either object is null.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreParameters
    {
        [Required]
        [DataMember]
        public TeamworkRestoreSourceBrief TeamworkRestoreSource { get; set; }

        [Required]
        [DataMember]
        public TeamworkRestoreDestinationBrief TeamworkRestoreDestination { get; set; }
    }
}
