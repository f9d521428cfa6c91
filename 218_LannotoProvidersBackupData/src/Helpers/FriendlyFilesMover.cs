/*
 * Creates one empty name marker file per kind (VM, host, host name, cluster) in a backup
 * directory. Each file is named after the sanitized friendly name plus that kind's suffix, taken
 * from the matching helper class. Each method clears only markers of its own suffix, so markers of
 * different kinds can sit side by side in one directory.
 */
using Lannoto.Base.Utilities.String;
using Lannoto.Store.Foundation.Providers.Utils;

namespace Lannoto.Providers.BackupData.Helpers
{
    public static class FriendlyFilesMover
    {
        public static void CreateVmFriendlyFile(string directory, string vmFriendlyName)
        {
            FriendlyFilesMoverHelpers.DeleteFriendlyFiles(directory);

            // Sanitizing before the suffix is appended keeps the suffix itself out of
            // SanitizeFilename.
            vmFriendlyName = OperationHelpers.SanitizeFilename(vmFriendlyName);

            // Passing null as the params array yields an empty file. The helper clears old markers
            // again before it writes.
            FriendlyFilesMoverHelpers.WriteToFriendlyFile(directory, FriendlyFilesMoverHelpers.AppendFriendlyFileExtension(vmFriendlyName), null);
        }

        public static void CreateHostFriendlyFile(string directory, string hostFriendlyName)
        {
            HostFriendlyFilesMoverHelpers.DeleteFriendlyFiles(directory);

            hostFriendlyName = OperationHelpers.SanitizeFilename(hostFriendlyName);

            HostFriendlyFilesMoverHelpers.WriteToFriendlyFile(directory, HostFriendlyFilesMoverHelpers.AppendFriendlyFileExtension(hostFriendlyName), null);
        }

        public static void CreateHostNameFriendlyFile(string directory, string hostName)
        {
            HostNameFriendlyFilesMoverHelpers.DeleteFriendlyFiles(directory);

            hostName = OperationHelpers.SanitizeFilename(hostName);

            HostNameFriendlyFilesMoverHelpers.WriteToFriendlyFile(directory, HostNameFriendlyFilesMoverHelpers.AppendFriendlyFileExtension(hostName), null);
        }

        public static void CreateClusterFriendlyFile(string directory, string clusterFriendlyName)
        {
            ClusterFriendlyFilesMoverHelpers.DeleteFriendlyFiles(directory);

            clusterFriendlyName = OperationHelpers.SanitizeFilename(clusterFriendlyName);

            ClusterFriendlyFilesMoverHelpers.WriteToFriendlyFile(directory, ClusterFriendlyFilesMoverHelpers.AppendFriendlyFileExtension(clusterFriendlyName), null);
        }
    }
}
