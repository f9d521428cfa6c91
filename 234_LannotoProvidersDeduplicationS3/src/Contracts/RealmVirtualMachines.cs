/*
 * Mutable holder pairing a realm's details with a list of virtual machine identifier payloads; the
 * parameterless constructor leaves both null.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    public class RealmVirtualMachines
    {
        public RealmDetails RealmDetails { get; set; }
        public IList<EntityTimestampPayload> VirtualMachineIdentifiers { get; set; }

        public RealmVirtualMachines()
        {
        }
    }
}
