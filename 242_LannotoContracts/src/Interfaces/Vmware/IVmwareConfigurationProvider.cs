/*
 * Initialise takes a major and minor version and a log path, returning a bool plus an errorCode
 * string.
 */
using System;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    public interface IVmwareConfigurationProvider : IDisposable
    {
        bool Initialise(int majorVersion, int minorVersion, string logFilePath, out string errorCode);
    }
}
