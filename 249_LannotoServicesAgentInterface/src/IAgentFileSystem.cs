/*
 * Runs two file-system calls against a given host. One creates a folder under a parent path and
 * returns the new folder's path, and the other lists subdirectories, optionally skipping hidden or
 * system ones.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentFileSystem
    {
        [OperationContract]
        ServiceReturn CreateNewDirectory(HostBase host, string parentPath, string folderName, out string newFolderPath);

        [OperationContract]
        ServiceReturn GetSubDirectories(HostBase host, string directoryPath, bool ignoreHiddenOrSystem, out List<LannotoDirectoryInfo> subDirectories);
    }
}
