using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A mailbox named in an operation result.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Mailbox
    {
    }
}
