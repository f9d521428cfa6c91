/*
 * Serializable pair of operation and sub-operation kinds plus a Remote flag, with value equality
 * and a Clone that copies all three.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
  [DataContract]
  public class JobType : IEquatable<JobType>
  {
    public JobType()
    {
      OperationType = JobOperationType.Unknown;
      SubOperationType = JobSubOperationType.None;
    }

    [DataMember]
    public JobOperationType OperationType { get; set; }

    [DataMember]
    public JobSubOperationType SubOperationType { get; set; }

    [DataMember]
    public bool Remote { get; set; }

    public JobType Clone()
    {
      return new JobType
      {
        OperationType = OperationType,
        SubOperationType = SubOperationType,
        Remote = Remote
      };
    }

    /// <summary>
    /// Equality and the hash code use only OperationType and SubOperationType, so two instances
    /// differing only in Remote compare equal and hash alike; this == other is a reference check.
    /// </summary>
    public bool Equals(JobType other)
    {
      return this == other || (other != null && OperationType == other.OperationType && SubOperationType == other.SubOperationType);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as JobType);
    }

    public override int GetHashCode()
    {
      return HashCode.Combine(OperationType, SubOperationType);
    }
  }
}
