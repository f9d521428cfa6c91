/*
 * Supplies the current time as a DateTimeOffset.
 */
using System;

namespace Lannoto.Store.Services.Server.Clocks
{
    public interface IClock
    {
        DateTimeOffset Now { get; }
    }
}
