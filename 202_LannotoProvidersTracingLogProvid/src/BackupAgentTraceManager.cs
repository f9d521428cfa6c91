using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.TracingLogProvider
{
  public class BackupAgentTraceManager : VarietyTraceManager<BackupAgentTraceManager.Variety>
  {
    public enum Variety
    {
      Main,
      LogRotation,
      JobHandler,
      JobScheduler,
      VssHandler,
      Override,
      InstantBoot,
      ItemLevelRestore,
      Startup,
      DiskMountRestore,
      ProxmoxOpera,
      // Appended for the agent's installers (273): file-level restores, the agent's settings, the
      // store library and the error repository each log to their own file.
      FileLevelRestore,
      BackupAgentSetting,
      Sbl,
      Csharp,
      // The name the factory (196) uses for the main variety: the same source and log file.
      Default = Main,
      // The agent's installers' (273) names for the main variety and for log rotation.
      Agent = Main,
      BackupAgent = Main,
      LogRotator = LogRotation
    }

    private readonly IProfileFolderProvider profileFolderProvider;
    private readonly string suffix;

    public BackupAgentTraceManager(IProfileFolderProvider profileFolderProvider, string suffix)
      : base(Variety.Main)
    {
      this.profileFolderProvider = profileFolderProvider;
      this.suffix = suffix;
      // Both fields must be set before Initialize, because GetWriterPath uses them.
      Initialize();
    }

    protected override string GetWriterPath(Variety variety)
    {
      // The suffix goes between SubAgent and the variety. With suffix "2" and JobHandler the file
      // is SubAgent2_JobHandler.log. An empty suffix gives SubAgent_JobHandler.log.
      return Path.Combine(profileFolderProvider.LogFolderParent, string.Format("SubAgent{0}_{1}.log", suffix, variety));
    }
  }
}
