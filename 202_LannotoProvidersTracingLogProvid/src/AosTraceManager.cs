/*
 * Sends each trace variety of this manager to its own log file in a base folder chosen by the
 * caller. The one-argument constructor makes Main the main variety.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.OffsiteServer;

namespace Lannoto.Providers.TracingLogProvider
{
  public class AosTraceManager : VarietyTraceManager<AosTraceVariety>
  {
    private readonly string baseLogFolder;

    public AosTraceManager(AosTraceVariety mainVariety, string baseLogFolder) : base(mainVariety)
    {
      this.baseLogFolder = baseLogFolder;
      Initialize();
    }

    public AosTraceManager(string baseLogFolder) : this(AosTraceVariety.Main, baseLogFolder)
    {
    }

    protected override string GetWriterPath(AosTraceVariety variety)
    {
      // The enum name is used as written, so variety Main in folder X gives X\Obs_Main.log.
      return Path.Combine(baseLogFolder, string.Format("Obs_{0}.log", variety));
    }
  }
}
