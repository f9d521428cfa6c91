/*
 * A lock handle that is released through Unlock and is also disposable, so it fits a using block.
 */
using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface ILocked : IDisposable
    {
        void Unlock();
    }
}
