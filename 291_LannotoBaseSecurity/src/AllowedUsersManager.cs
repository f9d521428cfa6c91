using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;

namespace Lannoto.Base.Security
{
    /// <summary>
    /// The Windows users and groups allowed to sign in, kept as SIDs, one a line: users in the
    /// profile's WindowsAllowedUsersPath, groups in the same path with "Groups" appended.
    /// </summary>
    public class AllowedUsersManager : IAllowedUsersManager
    {
        private readonly IProfileFolderProvider profileFolderProvider;
        private List<string> cachedUsers;
        private List<string> cachedGroups;

        public AllowedUsersManager(IProfileFolderProvider profileFolderProvider)
        {
            this.profileFolderProvider = profileFolderProvider;
        }

        public bool IsUserAllowed(WindowsIdentity identity, bool alwaysAllowAdministrators = false, bool useCache = false)
        {
            if (alwaysAllowAdministrators && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }

            // Under Mono the administrators are also the members of sudo, wheel or admin (as PamLogon admits them).
            if (alwaysAllowAdministrators && Type.GetType("Mono.Runtime") != null && new[] { "sudo", "wheel", "admin" }.Any(new WindowsPrincipal(identity).IsInRole))
            {
                return true;
            }

            if (!useCache || cachedUsers == null || cachedGroups == null)
            {
                cachedUsers = LoadAllowedUsersOrGroupsFromDisk().ToList();
                cachedGroups = LoadAllowedUsersOrGroupsFromDisk(true).ToList();
            }

            if (identity.User != null && cachedUsers.Contains(identity.User.Value))
            {
                return true;
            }

            return identity.Groups != null && identity.Groups.Any(group => cachedGroups.Contains(group.Value));
        }

        public IEnumerable<string> LoadAllowedUsersOrGroupsFromDisk(bool isGroup = false)
        {
            string path = GetPath(isGroup);
            if (!File.Exists(path))
            {
                return new List<string>();
            }

            return File.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToList();
        }

        public void SaveAllowedUsersOrGroupsToDisk(IEnumerable<string> sidList, bool clear, bool isGroup = false)
        {
            List<string> sids = clear ? new List<string>() : LoadAllowedUsersOrGroupsFromDisk(isGroup).ToList();
            sids.AddRange(sidList.Where(sid => !sids.Contains(sid)));
            string path = GetPath(isGroup);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, sids);
            cachedUsers = null;
            cachedGroups = null;
        }

        private string GetPath(bool isGroup)
        {
            return isGroup ? profileFolderProvider.WindowsAllowedUsersPath + "Groups" : profileFolderProvider.WindowsAllowedUsersPath;
        }
    }
}
