/*
 * Creates one file-backed log provider per requested path and disposes providers on release.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;

namespace Lannoto.Services.Agent.Factory.Logging
{
    public class LogProviderFactory : ILogProviderFactory
    {
        public ILogProvider CreateLogProvider(string filePath)
        {
            return new LogProvider(logFilePath: filePath);
        }

        public void Release(ILogProvider logProvider)
        {
            // The released provider is disposed, so it must not be used after this call.
            logProvider.Dispose();
        }
    }
}
