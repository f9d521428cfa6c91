using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Teamwork restore into Teams.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ToTeamworkRestoreDestination : ToRestoreDestination
    {
    }
}
