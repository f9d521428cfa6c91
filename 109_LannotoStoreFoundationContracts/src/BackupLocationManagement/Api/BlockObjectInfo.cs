/*
 * Extends an object listing entry with the shared block it refers to, and adds that block to the
 * properties rendered for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class BlockObjectInfo : ObjectInfo
    {
        public readonly BlockShared Block;

        public BlockObjectInfo(BlockShared block, string key, string versionId) : base(key, versionId)
        {
            Block = block;
        }

        /// <summary>
        /// Passes a null version id, which the base rendering then leaves out.
        /// </summary>
        public BlockObjectInfo(BlockShared block, string key) : this(block, key, null)
        {
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["Block"] = Block;
        }
    }
}
