/*
 * Azure client options: a network timeout and a retry limit.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IAzureOptions : IOptions
    {
        TimeSpan NetworkTimeout { get; }
        int MaxRetries { get; }
    }
}
