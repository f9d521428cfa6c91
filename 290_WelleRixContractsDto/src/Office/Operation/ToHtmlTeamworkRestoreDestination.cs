using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Teamwork restore into HTML files.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToHtmlTeamworkRestoreDestination : ToRestoreDestination
    {
    }
}
