/*
 * Abstract base for the place where a block's payload is stored. The KnownType list lets data
 * contract serialization round-trip folder and cloud locations through this base type. Rendering
 * writes IsPayloadSaved before the subclass adds its own fields.
 */
#region Using directives

using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

#endregion

namespace Lannoto.Common.DataTransfer.Core
{
[ KnownType( typeof(FolderBlockLocation) ),
  KnownType( typeof(CloudBlockLocation) ) ]
[ DataContract ]
public abstract class BlockLocation : IRenderableAsProperties
{
  public abstract bool IsPayloadSaved { get; }
  public abstract void GetMappingRdfDetails( out long rawDataFileId, out long rawDataFileOffset );

  public abstract bool IsLocationInRestrictedRdf( int restrictedRDF );


  public virtual void RenderTo( System.Collections.Generic.IDictionary<string, object> props )
  {
    props[ "IsPayloadSaved" ] = IsPayloadSaved;
  }
}
}
