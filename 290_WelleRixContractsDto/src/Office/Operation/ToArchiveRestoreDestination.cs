using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Restore into an in-place archive mailbox.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToArchiveRestoreDestination : ToRestoreDestination
    {
    }
}
