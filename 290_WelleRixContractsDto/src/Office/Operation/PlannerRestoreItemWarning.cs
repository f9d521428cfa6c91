using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A warning raised for one item of a Planner restore.
    /// </summary>
    [DataContract]
    [Serializable]
    public class PlannerRestoreItemWarning
    {
    }
}
