using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// SharePoint restore into a file.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToSharePointObjectFileRestoreDestination : ToRestoreDestination
    {
    }
}
