using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Mailbox restore into a mailbox.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToMailboxRestoreDestination : ToRestoreDestination
    {
    }
}
