/*
 * A temporary folder whose path lives as long as the disposable provider.
 */
using System;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IDisposableTemporaryFolderProvider : IDisposable
    {
        string FolderPath { get; }
    }
}
