/*
 * Extends a payload-carrying block with the target file id and offset for a restore, and renders
 * both after the base properties.
 */
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;
namespace Lannoto.Store.Contracts
{
    public class BlockTransferRestore : BlockWithPayload
    {
        public int FileId;

        public long FileOffset;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add(nameof(FileId), FileId);
            props.Add(nameof(FileOffset), FileOffset);
        }
    }
}
