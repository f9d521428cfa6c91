using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of a SharePoint, OneDrive or OneNote restore.
    /// </summary>
    [DataContract]
    [Serializable]
    public class SharePointObjectRestoreResult
    {
    }
}
