using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A Planner group named in an operation result.
    /// </summary>
    [DataContract]
    [Serializable]
    public class PlannerGroup
    {
    }
}
