using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Planner
{
    /// <summary>
    /// Whether a selected Planner item is a plan, a bucket or a task.
    /// </summary>
    [DataContract]
    public enum PlannerRestoreSelectionType
    {
        [EnumMember] Plan = 0,
        [EnumMember] Bucket = 1,
        [EnumMember] Task = 2
    }
}
