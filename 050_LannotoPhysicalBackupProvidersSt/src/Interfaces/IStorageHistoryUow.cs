/*
 * Unit-of-work contract for storage history; it adds the Results repository to the base unit of
 * work and requires disposal.
 */
namespace Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces
{
    #region Namespaces

    using Lannoto.Common.Database.Contract.Interface;
    using System;

    #endregion

    /// <summary>
    ///     Defines the <see cref="IStorageHistoryUow" />.
    /// </summary>
    public interface IStorageHistoryUow : IBaseUow, IDisposable
    {
        IResults Results { get; }
    }
}
