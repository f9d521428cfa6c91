/*
 * Builds the log file path for a replication session in the operation controller logs folder. The
 * name is the timestamp extension without its first character, then the operation type. When a VM
 * name is present, a 4-character VM id and the sanitized name come next. It ends with the first
 * four characters of the session id and the status, or InProgress while no status is given.
 */
using System;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.TracingLogProvider
{
  internal sealed class ReplicationLoggerPathBuilder
  {
    private readonly IPathTimestampProvider pathTimestampProvider;
    private readonly IProfileFolderProvider profileFolderProvider;

    public ReplicationLoggerPathBuilder(IPathTimestampProvider pathTimestampProvider,
      IProfileFolderProvider profileFolderProvider)
    {
      // Both dependencies are checked here, so a null one fails at construction rather than at the
      // first path build.
      if (pathTimestampProvider == null)
      {
        throw new ArgumentNullException(nameof(pathTimestampProvider));
      }

      if (profileFolderProvider == null)
      {
        throw new ArgumentNullException(nameof(profileFolderProvider));
      }

      this.pathTimestampProvider = pathTimestampProvider;
      this.profileFolderProvider = profileFolderProvider;
    }

    public string GetReplicationLoggerFilePath(
      ReplicationTargetTraceManager.SessionInfo sessionInfo,
      ReplicationSessionStatus? replicationSessionStatus)
    {
      string typeString = OperationTypeName(sessionInfo.OpenMode);
      string resultString = replicationSessionStatus == null
        ? "InProgress"
        : replicationSessionStatus.ToString()!;
      // The N format has no hyphens, so these are the first four hex digits of the id.
      string id = sessionInfo.Id.ToString("N").Substring(0, 4);

      string timestampExtension =
        pathTimestampProvider.GetDateTimeExtension(sessionInfo.Timestamp).Substring(1) + typeString;
      if (!string.IsNullOrEmpty(sessionInfo.VmName))
      {
        // Names longer than 24 characters are cut to 24 before sanitizing. For example, with
        // timestamp part T, mode Add, a non-Hyper-V id abcd…, VM Web01 (if sanitizing keeps it),
        // session id 1f2e… and no status, the name is
        // T_Replication_abcd_Web01_1f2e_InProgress.log.
        var vmName = sessionInfo.VmName.Length > 24
          ? sessionInfo.VmName.Substring(0, 24)
          : sessionInfo.VmName;
        // Hyper-V hosts use the last 4 characters of the system id, while others use the first 4.
        // Ids shorter than 4 characters throw.
        var vmId = sessionInfo.HostType == Lannoto.Vmb.SharedContracts.Data.Config.HostType.HyperV
          ? sessionInfo.VirtualMachineSystemId.Substring(sessionInfo.VirtualMachineSystemId.Length - 4) //take the last 4 characters
          : sessionInfo.VirtualMachineSystemId.Substring(0, 4); //take the first 4 characters
        timestampExtension += vmId + "_" + Paths.SanitizeVmNameForPath(vmName) + "_";
      }

      // The type string already ends in an underscore, so sessions without a VM name go straight
      // from type to id.
      timestampExtension += id + "_" + resultString + ".log";

      return Paths.Combine(
        Path.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs),
        timestampExtension);
    }

    static string OperationTypeName(ReplicationOpenMode openMode)
    {
      // Add and any mode not listed both give _Replication_. The surrounding underscores separate
      // the type from the parts before and after it.
      return openMode switch
      {
        ReplicationOpenMode.Add => "_Replication_",
        ReplicationOpenMode.Attach => "_ReplicationBoot_",
        ReplicationOpenMode.QueryVersions => "_ReplicationVersions_",
        _ => "_Replication_"
      };
    }
  }
}
