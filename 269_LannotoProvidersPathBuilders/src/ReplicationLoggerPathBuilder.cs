/*
 * Builds the file name of an in-progress replication log in the operation controller logs folder
 * under the profile's log folder parent. The name joins a timestamp extension, an operation tag
 * chosen from the open mode and a four-character ID prefix. When a VM name is given, it also
 * carries a system ID fragment and a truncated, sanitised VM name.
 */
using System;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.PathBuilders
{
    public class ReplicationLoggerPathBuilder : IReplicationLoggerPathBuilder
    {
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IProfileFolderProvider profileFolderProvider;

        public ReplicationLoggerPathBuilder(
            IPathTimestampProvider pathTimestampProvider,
            IProfileFolderProvider profileFolderProvider
            )
        {
            if (pathTimestampProvider == null)
            {
                throw new ArgumentNullException("pathTimestampProvider");
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }

            this.pathTimestampProvider = pathTimestampProvider;
            this.profileFolderProvider = profileFolderProvider;
        }

        public string GetReplicationLoggerFilePath(string ID, string VmName, string VirtualMachineSystemId, HostType HostType, DateTime timestamp, string openMode)
        {
            string func = OperationTypeName(openMode);

            if (!string.IsNullOrEmpty(VmName))
            {
                // VM names longer than 24 characters keep only their first 24 before sanitising.
                string VM_truncated = (VmName.Length > 24) ? VmName.Substring(0, 24) : VmName;
                // Hyper-V hosts take the last four characters of the system ID, other host types
                // the first four; both need an ID of at least four characters.
                string uids = (HostType == HostType.HyperV) ? VirtualMachineSystemId.Substring(VirtualMachineSystemId.Length - 4) : VirtualMachineSystemId.Substring(0, 4);
                // Substring(1) drops the first character of the timestamp extension before the tag
                // is appended.
                string str = this.pathTimestampProvider.GetDateTimeExtension(timestamp).Substring(1);
                str = str + func + uids + "_" + Paths.SanitizeVmNameForPath(VM_truncated) + "_";
                // For example, an ID of abcd1234 contributes abcd, so the name ends in
                // _abcd_inProgress.log after the VM name segment.
                str = str + ID.Substring(0, 4) + "_inProgress.log";

                return Paths.Combine(Path.Combine(this.profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs), str);
            }
            else
            {
                string str = this.pathTimestampProvider.GetDateTimeExtension(timestamp).Substring(1);
                str = str + func;
                // Without a VM name the tag is followed directly by the ID prefix, giving names
                // like ..._Replication_abcd_inProgress.log.
                str = str + ID.Substring(0, 4) + "_inProgress.log";
                return Paths.Combine(Path.Combine(this.profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs), str);
            }
        }

        private string OperationTypeName(string openMode)
        {
            // Matching ignores case; any mode not listed, such as delete, falls back to the plain
            // replication tag below.
            switch (openMode.ToLower())
            {
                case "add":
                    return "_Replication_";
                case "attach":
                    return "_ReplicationBoot_";
                case "queryversions":
                    return "_ReplicationVersions_";
            }

            return "_Replication_";
        }
    }
}
