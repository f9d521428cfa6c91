using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Where a restore goes; each kind of destination derives from this.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToRestoreDestination
    {
    }
}
