/*
 * Locates a block stored in the cloud by its plaintext checksum alone. The payload counts as saved
 * once that checksum is set, and equality, hashing and the string form all derive from it. The
 * mapping details are fixed, and IsLocationInRestrictedRdf is false for any id.
 */
#region Using directives

using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;

#endregion

namespace Lannoto.Common.DataTransfer.Core
{
[ DataContract ]
public class CloudBlockLocation : BlockLocation, System.IEquatable< CloudBlockLocation >
{
  [ DataMember ]
  public byte[] PlaintextChecksum;

  public override bool IsPayloadSaved
  {
    get { return PlaintextChecksum != null; }
  }

  /// <summary>
  /// Returns id 1 and offset 0 whatever the checksum is.
  /// </summary>
  public override void GetMappingRdfDetails( out long rawDataFileId, out long rawDataFileOffset )
  {
    rawDataFileId     = 1;
    rawDataFileOffset = 0;
  }

  public override bool IsLocationInRestrictedRdf( int restrictedRDF )
  {
    return false;
  }


  public override void RenderTo( System.Collections.Generic.IDictionary<string, object> props )
  {
    base.RenderTo( props );
    props[ "PlaintextChecksum" ] = PlaintextChecksum;
  }


  public override bool Equals( object other )
  {
    if (!(other is CloudBlockLocation otherBlock))
      return false;
    return Equals( otherBlock );
  }


  public bool Equals( CloudBlockLocation other )
  {
    // Equality and GetHashCode both use ByteArray.EqualityComparer, so locations that compare
    // equal also hash alike.
    return ByteArray.EqualityComparer.Equals( PlaintextChecksum, other.PlaintextChecksum );
  }


  public override int GetHashCode()
  {
    return (int) ByteArray.EqualityComparer.GetHashCode( PlaintextChecksum );
  }

  public override string ToString()
  {
    return ByteArray.ToHexString( PlaintextChecksum );
  }

}
}
