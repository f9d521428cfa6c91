/*
 * Declares the WCF contract for file-system queries and folder creation on a host: checking that a
 * file exists, listing files filtered by extension, making a folder, and listing subdirectories.
 * Results come back in out parameters next to the AgentServiceReturn.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentFileSystem
    {
        [OperationContract]
        AgentServiceReturn FileExists(string sessionToken, Host host, string fileLocation, out bool exists);

        [OperationContract]
        AgentServiceReturn GetFileList(string sessionToken, Host host, string path, List<string> allowedFileExtensions, out List<LannotoFileInfo> foundFiles);

        [OperationContract]
        AgentServiceReturn CreateNewDirectory(string sessionToken, Host host, string parentPath, string folderName, out string newFolderPath);
        
        [OperationContract]
        AgentServiceReturn GetSubDirectories(string sessionToken, Host host, string directoryPath, bool ignoreHiddenOrSystem, out List<LannotoDirectoryInfo> subDirectories);
    }
}
