/*
 * Restore request pairing a source with a destination. Both are Required, so validation fails when
 * either object is null.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailboxRestoreParameters
    {
        [Required]
        [DataMember]
        public RestoreSourceBrief RestoreSource { get; set; }

        [Required]
        [DataMember]
        public RestoreDestinationBrief RestoreDestination { get; set; }
    }
}
