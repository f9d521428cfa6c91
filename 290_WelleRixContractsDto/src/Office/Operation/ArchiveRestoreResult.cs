/*
 * Marks archive restore results as their own data contract type, adding no members to
 * MailboxRestoreResult.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    [DataContract]
    [System.Serializable]
    public class ArchiveRestoreResult : MailboxRestoreResult
    {
    }
}
