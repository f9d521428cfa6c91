/*
 * Data-contract enum of optimization mode, with explicit values Simulate (0), the default, and
 * Reclaim (1).
 */
using System.Runtime.Serialization;

// ReSharper disable CheckNamespace
namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum RdfOptimizationMode
    {
        [EnumMember] 
        Simulate = 0,
        [EnumMember] 
        Reclaim = 1,
    }
}
