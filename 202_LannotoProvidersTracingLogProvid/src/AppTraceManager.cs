/*
 * Gives each app its own log file in the profile's log folder parent. The variety passed to the
 * constructor becomes the main variety, and the profile folder provider is stored before
 * Initialize is called.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.TracingLogProvider
{
  public class AppTraceManager : VarietyTraceManager<AppTraceManager.Variety>
  {
    public enum Variety
    {
      ErrorReporter,
      LaunchPad,
      ProfileMigrator
    }

    private readonly IProfileFolderProvider profileFolderProvider;

    public AppTraceManager(Variety variety, IProfileFolderProvider profileFolderProvider) : base(variety)
    {
      this.profileFolderProvider = profileFolderProvider;
      Initialize();
    }

    protected override string GetWriterPath(Variety variety)
    {
      // The variety name leads the file name, so LaunchPad gives LaunchPad_Main.log.
      return Path.Combine(profileFolderProvider.LogFolderParent, string.Format("{0}_Main.log", variety));
    }
  }
}
