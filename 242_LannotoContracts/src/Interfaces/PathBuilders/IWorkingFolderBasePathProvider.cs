/*
 * Contract that resolves the base working folder path for a root folder name, given a log
 * provider.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IWorkingFolderBasePathProvider
    {
        string GetBaseWorkingFolderPath(ILogProvider logProvider, string rootFolderName);
    }
}
