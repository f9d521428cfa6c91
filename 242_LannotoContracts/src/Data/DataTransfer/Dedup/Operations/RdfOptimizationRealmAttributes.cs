/*
 * Associates a realm GUID with a total RDF size. The parameterless constructor leaves both fields
 * at their default values.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    public class RdfOptimizationRealmAttributes {
        public Guid RealmGuid;
        public long TotalRdfsSize;

        public RdfOptimizationRealmAttributes() {
        }

        public RdfOptimizationRealmAttributes(Guid guid, long size) {
            RealmGuid = guid;
            TotalRdfsSize = size;
        }
    }
}
