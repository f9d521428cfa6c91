using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Mailbox restore into a file.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToFileRestoreDestination : ToRestoreDestination
    {
    }
}
