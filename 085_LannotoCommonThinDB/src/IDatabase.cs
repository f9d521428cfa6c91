/*
 * Contract for a database opened with a System.IO FileMode. Transactions go through disposable
 * unit-of-work objects or explicit begin, commit and rollback calls, with string key-value access.
 */
using System;
using System.IO;
using Lannoto.Common.Utils;

namespace Lannoto.Common.ThinDB
{
   public interface IDatabase : IReleasable, IDisposable
   {
      void Open(FileMode mode);

      IUnitOfWork StartTransaction();
      void BeginTransaction();
      void CommitTransaction(bool failIfNoTransaction = true);
      void RollbackTransaction();

      string this[string key] { get; set; }
      void KvpDelete(string key);
   }

   public interface IUnitOfWork : IDisposable
   {
      void Commit();
      void Rollback();
   }
}
