/*
 * Restore source: the teamwork item and the point in time to restore from.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreSourceBrief
    {
        /// <summary>
        /// Required never fails on a non-nullable DateTime, so an unset value stays
        /// DateTime.MinValue.
        /// </summary>
        [Required]
        [DataMember]
        public DateTime AsOfDate { get; set; }

        [Required]
        [DataMember]
        public TeamworkIdentifierBrief TeamworkSource { get; set; }
    }
}
