using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// SharePoint restore into SharePoint.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToSharePointObjectRestoreDestination : ToRestoreDestination
    {
    }
}
