/*
 * A disposable unit of work that exposes the storage history repository.
 */
using Lannoto.Common.Database.Contract.Interface;
using System;

namespace Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces
{
    public interface IStorageHistoryUow : IBaseUow, IDisposable
    {

        IResults Results { get; }
    }
}
