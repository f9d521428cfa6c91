/*
 * Exposes the IActivityState repository through a disposable wrapper, which callers are expected
 * to dispose.
 */
using System;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;

namespace Lannoto.Contracts.Interfaces.Activity.Cache
{
    public interface IActivityStateUow : IDisposable
    {
        IActivityState ActivityState { get; }
    }
}
