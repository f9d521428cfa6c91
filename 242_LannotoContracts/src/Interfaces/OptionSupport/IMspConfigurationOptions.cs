/*
 * Settings for reaching the platform API: its URL, two API keys and the signaler port number.
 */
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IMspConfigurationOptions : IOptions
    {
        string PlatformApiUrl { get; }
        string PlatformApiKey { get; }
        string ProductApiKey { get; }
        int SignalerPort { get; }
    }
}
