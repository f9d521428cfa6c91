/*
 * Disposable IBaseUow extension whose only addition is the IResults repository accessor.
 */
using Lannoto.Common.Database.Contract.Interface;
using System;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Interfaces
{
    public interface IResultStoreUow : IBaseUow, IDisposable
    {
        IResults Results { get; }
    }
}
