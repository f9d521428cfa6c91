/*
 * Declares creation of a VSS backup provider from a logger and a VSS log file, with three optional
 * file arguments, and its matching Release call.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVssBackupProviderFactory
    {
        IVssBackupProvider CreateVssBackupProvider(ILogProvider logProvider, string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "");

        void Release(IVssBackupProvider vssBackupProvider);
    }
}
