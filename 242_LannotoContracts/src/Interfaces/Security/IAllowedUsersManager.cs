/*
 * Declares a WindowsIdentity allow check with optional administrator and cache flags, and disk
 * load and save of user or group SID lists selected by isGroup.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace Lannoto.Contracts.Interfaces.Security
{
    public interface IAllowedUsersManager
    {
        bool IsUserAllowed(WindowsIdentity identity, bool alwaysAllowAdministrators = false, bool useCache = false);
        IEnumerable<string> LoadAllowedUsersOrGroupsFromDisk(bool isGroup = false);
        void SaveAllowedUsersOrGroupsToDisk(IEnumerable<string> sidList, bool clear, bool isGroup = false);
    }
}
