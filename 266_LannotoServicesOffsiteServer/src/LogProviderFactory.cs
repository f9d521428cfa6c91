/*
 * Creates a LogProvider that writes to the given file path and releases it by disposing it.
 * Release throws if the provider passed in does not implement IDisposable.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using Lannoto.Providers.Logging;

namespace Lannoto.Services.OffsiteServer
{
    public class LogProviderFactory : ILogProviderFactory
    {
        public ILogProvider CreateLogProvider(string filePath)
        {
            return new LogProvider(filePath);
        }

        public void Release(ILogProvider logProvider)
        {
            ((IDisposable)logProvider).Dispose();
        }
    }
}
