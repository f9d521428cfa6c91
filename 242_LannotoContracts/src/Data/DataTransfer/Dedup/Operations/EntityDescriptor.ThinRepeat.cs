/*
 * Describes a deduplication operation for one VM, carrying customer, cluster and VM identifiers
 * alongside the base descriptor's data.
 */
using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class EntityDescriptor : OperationDescriptor
    {
        public string CustomerId { get; set; }
        public string ClusterId { get; set; }
        public string VmId { get; set; }
        /// <summary>
        /// Built anew on each read from VmId alone; CustomerId and ClusterId are not part of the
        /// identifier.
        /// </summary>
        public EntityIdentifier Entity => EntityIdentifier.Create().WithVmId(VmId);
        public bool EncryptBlocks { get; }
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
        }
    }
}
