/*
 * Bundles a mailbox restore request: a Required restore type, a Required list of per-mailbox
 * parameters and optional two-factor credentials. Required rejects a null list, but an empty list
 * still passes.
 */
using WelleRix.Contracts.Dto.Enums;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class Office365RestoreParametersBrief
    {
        [DataMember]
        public Office365RestoreTwoFaCredentials TwoFaCredentials { get; set; }




        [DataMember, Required]
        public Office365MailboxRestoreType MailboxRestoreType { get; set; }




        [DataMember, Required]
        public List<MailboxRestoreParameters> MailboxesRestoreParameters { get; set; }
    }
}
