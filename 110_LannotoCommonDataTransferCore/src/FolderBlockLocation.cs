/*
 * Locates a block by a raw data file id and a byte offset within that file. Both fields start at
 * -1, which keeps the payload unsaved until they are set. Equality and hashing use both fields,
 * and ToString gives a short form such as RDF3@4096.
 */
#region Using directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace Lannoto.Common.DataTransfer.Core
{
[ DataContract ]
public class FolderBlockLocation : BlockLocation, System.IEquatable< FolderBlockLocation >
{
  [ DataMember ]
  public int RawDataFileId = -1;

  [ DataMember ]
  public long RawDataFileOffset = -1;

  public override bool IsPayloadSaved
  {
    // An id of 0 also counts as not saved, while an offset of 0 counts as saved. For example, id 3
    // with offset 0 is saved.
    get { return RawDataFileId > 0 && !( RawDataFileOffset < 0 ); }
  }

  public override void GetMappingRdfDetails( out long rawDataFileId, out long rawDataFileOffset )
  {
    rawDataFileId     = RawDataFileId;
    rawDataFileOffset = RawDataFileOffset;
  }

  public override bool IsLocationInRestrictedRdf( int restrictedRDF )
  {
    // Matches on the id only; the offset plays no part.
    return restrictedRDF == RawDataFileId;
  }


  public override void RenderTo( IDictionary<string, object> props )
  {
    base.RenderTo( props );
    props[ "RawDataFileId" ] = RawDataFileId;
    props[ "RawDataFileOffset" ] = RawDataFileOffset;
  }


  public override bool Equals( object other )
  {
    if (!(other is FolderBlockLocation otherBlock))
      return false;
    return Equals( otherBlock );
  }


  public bool Equals( FolderBlockLocation other )
  {
    return RawDataFileId == other.RawDataFileId && RawDataFileOffset == other.RawDataFileOffset;
  }

  public override int GetHashCode()
  {
    // The unchecked block makes overflow while combining the two fields wrap around instead of
    // throwing.
    unchecked
    {
      var hashCode = 1492264502;
      hashCode = hashCode * -1521134295 + RawDataFileId.GetHashCode();
      hashCode = hashCode * -1521134295 + RawDataFileOffset.GetHashCode();
      return hashCode;
    }
  }

  public override string ToString()
  {
    return $"RDF{RawDataFileId}@{RawDataFileOffset}";
  }

}
}
