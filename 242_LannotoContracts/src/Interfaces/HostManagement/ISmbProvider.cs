/*
 * Declares SMB share management: share a folder for a user and domain, delete a share by name, and
 * list share names as a string-to-string map.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface ISmbProvider
    {
        void ShareFolder(string folderPath, string shareName, string description, string user, string domain);

        void DeleteShare(string shareName);

        Dictionary<string, string> GetShareNames();
    }
}
