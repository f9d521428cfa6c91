using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of a mailbox restore to a zip file.
    /// </summary>
    [DataContract]
    [Serializable]
    public class MailboxRestoreToZipResult
    {
    }
}
