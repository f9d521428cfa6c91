using System.IO;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.TracingLogProvider
{
  public class AgentTraceManager : VarietyTraceManager<AgentTraceManager.Variety>
  {
    public enum Variety
    {
      Worker,
      Maintenance,
      VssHandler,
      ItemLevelRestore,
      InstantBoot,
      Msp,
      SandboxRestore,
      VmSummary,
      Config,
      ConfigBackup,
      // The engine program's (289) own logs: the GCC log and the copy log.
      GCC,
      Copy,
      // Names the factory (196) uses for varieties above: the same sources and log files.
      Default = Worker,
      Summary = VmSummary,
      MspService = Msp
    }

    private readonly IProfileFolderProvider profileFolderProvider;

    public AgentTraceManager(IProfileFolderProvider profileFolderProvider)
      : base(Variety.Worker)
    {
      this.profileFolderProvider = profileFolderProvider;
      // Initialize runs last so that GetWriterPath can already read profileFolderProvider when the
      // base class asks for paths.
      Initialize();
    }

    protected override string GetWriterPath(Variety variety)
    {
      // One file per variety under the profile's log folder parent, for example Variety.VssHandler
      // writes Agent_VssHandler.log.
      return Path.Combine(profileFolderProvider.LogFolderParent, string.Format("Agent_{0}.log", variety));
    }
  }
}
