using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A warning raised for one item of a mailbox backup or restore.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OfficeRestoreItemWarning
    {
    }
}
