using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// Result of a Planner group restore.
    /// </summary>
    [DataContract]
    [Serializable]
    public class PlannerRestoreResult
    {
    }
}
