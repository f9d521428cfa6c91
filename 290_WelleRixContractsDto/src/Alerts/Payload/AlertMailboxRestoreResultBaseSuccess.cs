/*
 * Shared base for successful mailbox restore alerts that list the restored mailboxes and their
 * per-item warnings; subclasses add the destination payload. The class is marked both Serializable
 * and DataContract, and DataContractSerializer uses the DataContract members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [Serializable]
    [DataContract]
    public class AlertMailboxRestoreResultBaseSuccess : AlertPayloadBase
    {
        [DataMember] public List<Mailbox> Mailboxes { get; set; }

        [DataMember] public List<OfficeRestoreItemWarning> Warnings { get; set; }

        [DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
