/*
 * Declares trimming temp data at a path to a maximum size. currentFreeSpace defaults to -1, and
 * skipLatest and deleteOlderThanDays both default to 3.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IRotationManager
    {
        void TrimTempDataBySize(string path, long maximumSize, ILogProvider logProvider = null, long currentFreeSpace = -1, int skipLatest = 3, List<string> includeList = null, int deleteOlderThanDays = 3);
    }
}
