using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of an Entra restore.
    /// </summary>
    [DataContract]
    [Serializable]
    public class EntraRestoreResult
    {
    }
}
