/*
 * A mutable holder pairing a realm GUID with its verification resume state and total RDFS size.
 * The parameterless constructor leaves the GUID empty, the resume details null and the size at 0.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class DataVerificationRealmAttributes
    {
        public Guid RealmGuid;
        public DataVerificationResume ResumeDetails;
        public long TotalRdfsSize;

        public DataVerificationRealmAttributes() { }

        public DataVerificationRealmAttributes(Guid guid, DataVerificationResume resume, long size)
        {
            RealmGuid = guid;
            ResumeDetails = resume;
            TotalRdfsSize = size;
        }
    }
}
