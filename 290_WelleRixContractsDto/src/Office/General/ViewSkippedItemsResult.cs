using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// Items skipped by a backup, sent in answer to a request to view them.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ViewSkippedItemsResult
    {
    }
}
