using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A SharePoint object named in an operation result.
    /// </summary>
    [DataContract]
    [Serializable]
    public class SharePointObject
    {
    }
}
