/*
 * Data contract for one lifecycle rule with value equality over its three members. Equals and
 * GetHashCode agree, so equal rules can be matched in hash-based collections or compared list
 * against list.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models
{
  [DataContract]
  internal class LifecycleRules : IEquatable<LifecycleRules>
  {
    [DataMember( Name = "daysFromHidingToDeleting" )]
    public int DaysFromHidingToDeleting
    {
      get; set;
    }

    [DataMember( Name = "daysFromUploadingToHiding" )]
    public int? DaysFromUploadingToHiding
    {
      get; set;
    }

    [DataMember( Name = "fileNamePrefix" )]
    public string FileNamePrefix
    {
      get; set;
    }

    public override bool Equals( object obj )
    {
      return Equals( obj as LifecycleRules );
    }

    public bool Equals( LifecycleRules other )
    {
      if ( ReferenceEquals( other, this ) )
      {
        return true;
      }

      if ( other == null )
      {
        return false;
      }

      // An exact type match is required, so a derived-type instance never equals a base instance,
      // even when all members are equal.
      if ( GetType() != other.GetType() )
      {
        return false;
      }

      // For the nullable member, null equals null but not 0. FileNamePrefix uses ordinal string
      // equality, where null matches only null.
      return DaysFromHidingToDeleting == other.DaysFromHidingToDeleting
          && DaysFromUploadingToHiding == other.DaysFromUploadingToHiding
          && FileNamePrefix == other.FileNamePrefix;
    }

    public override int GetHashCode()
    {
      // XOR ignores order, and Int32 hashes to its own value, so the rules (1, 2, null) and (2, 1,
      // null) both hash to 3; Equals still tells them apart.
      return DaysFromHidingToDeleting.GetHashCode()
           ^ ( !DaysFromUploadingToHiding.HasValue ? 0 : DaysFromUploadingToHiding.GetHashCode() )
           ^ ( FileNamePrefix == null ? 0 : FileNamePrefix.GetHashCode() );
    }
  }
}
