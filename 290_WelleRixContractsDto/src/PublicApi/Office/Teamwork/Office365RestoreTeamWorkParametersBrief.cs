/*
 * Teamwork restore request: a restore type, a list of source and destination pairs, and optional
 * TwoFaCredentials.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.PublicApi.Office.Mail;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class Office365RestoreTeamWorkParametersBrief
    {
        [DataMember]
        public Office365RestoreTwoFaCredentials TwoFaCredentials { get; set; }

        [Required]
        [DataMember]
        public Office365TeamworkRestoreType TeamworkRestoreType { get; set; }

        /// <summary>
        /// Required rejects a null list but accepts an empty one.
        /// </summary>
        [Required]
        [DataMember]
        public List<TeamworkRestoreParameters> TeamworkRestoreParameters { get; set; }

        /// <summary>
        /// With EmitDefaultValue set to false, a false value is left out of the serialized output,
        /// and readers then get the default false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool RestoreFilesForAllSelectedChats { get; set; }
    }
}
