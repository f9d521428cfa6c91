/*
 * Writes VMB or OBS trace logs next to the running program, with VMB as the main variety.
 */
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.TracingLogProvider
{
  public class AttachConfigTraceManager : VarietyTraceManager<AttachConfigTraceManager.Variety>
  {
    public enum Variety
    {
      VMB,
      OBS,
    }

    public AttachConfigTraceManager() : base(Variety.VMB)
    {
      Initialize();
    }

    protected override string GetWriterPath(Variety variety)
    {
      // Variety OBS gives AttachConfig_OBS.log in the folder of the entry assembly's file.
      return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!,
        string.Format("AttachConfig_{0}.log", variety));
    }
  }
}
