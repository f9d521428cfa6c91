using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Restore into a zip file.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToZipRestoreDestination : ToRestoreDestination
    {
    }
}
