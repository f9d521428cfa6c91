/*
 * Builds a lowercase, pipe-separated retention key from an entity identifier, using its type and
 * ids. Only virtual machine and physical machine identifiers are handled.
 */
using System;
using System.Linq;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Helpers
{
    public static class RetentionHelper
    {
        /// <summary>
        /// A virtual machine key has three parts: the type, the cluster id and the machine id. A
        /// physical machine key has two. For example, cluster "C1" and machine "VM-7" give
        /// "&lt;type&gt;|c1|vm-7". Any other identifier type throws NotSupportedException.
        /// </summary>
        public static string GetRetentionKey(EntityIdentifier entity)
        {
            switch (entity)
            {
                case VirtualMachineIdentifier vmId:
                    return ComposeRetentionKey(entity.EntityType.ToString(), vmId.ClusterId, vmId.MachineId);
                case PhysicalMachineIdentifier pmId:
                    return ComposeRetentionKey(entity.EntityType.ToString(), pmId.MachineId);
                default:
                    throw new NotSupportedException(entity.ToString());
            }
        }

        /// <summary>
        /// Lowercasing with the invariant culture makes keys independent of case and locale. A null
        /// part throws when ToLowerInvariant is called.
        /// </summary>
        private static string ComposeRetentionKey(params string[] parts)
            => string.Join("|", parts.Select(p => p.ToLowerInvariant()));
    }
}
