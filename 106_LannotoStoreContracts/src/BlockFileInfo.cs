/*
 * Subclasses BlockInfo and adds no members; RenderTo only forwards to the base rendering.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.DataTransfer.Core;
using System.Collections.Generic;
namespace Lannoto.Store.Contracts
{
    public class BlockFileInfo : BlockInfo
    {
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
        }
    }
}
