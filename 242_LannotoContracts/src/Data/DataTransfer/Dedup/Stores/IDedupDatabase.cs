/*
 * Interfaces for a dedup store. ITargetDescriptor gives a source and a destination path and leases
 * a stream to restore from. IDedupDatabase opens the store, checks its integrity and runs
 * transactions. It also keeps a string key-value table with an update time and a delete for each
 * key.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.IO;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    public interface ITargetDescriptor : IRenderableAsProperties
    {
        string SourcePath { get; }

        string DestinationPath { get; }
        Lannoto.Common.Tracing.Factories.ILease<Stream> OpenRestoreStream();
    }
    public interface IDedupDatabase
    {
        void Open(FileMode mode);
        bool PerformIntegrityCheck(bool full, bool checkForeignKeys);
        IUnitOfWork StartTransaction();
        void BeginTransaction();
        void CommitTransaction(bool failIfNoTransaction = true);
        void RollbackTransaction();
        string this[string key] { get; set; }
        DateTime KvpLastUpdatedUtc(string key);
        void KvpDelete(string key);
        void SetDateToKvp(string key, DateTime? date);
        void Dispose();
    }
}
