/*
 * Tube settings: three block-related timeouts and the loader's block buffer size.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface ITubeControllerOptions : IOptions
    {
        TimeSpan PerBlockTimeout { get; }
        TimeSpan GetBlockTimeout { get; }
        TimeSpan BlockTimeout { get; }
        int LoaderBlockBufferSize { get; }
    }
}
