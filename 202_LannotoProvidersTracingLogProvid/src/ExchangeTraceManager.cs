/*
 * Writes the single Exchange trace variety to its own file in the profile's log folder parent,
 * storing the folder provider before Initialize is called.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.TracingLogProvider
{
  public class ExchangeTraceManager : VarietyTraceManager<ExchangeTraceManager.Variety>
  {
    public enum Variety
    {
      Exchange
    }

    private readonly IProfileFolderProvider profileFolderProvider;

    public ExchangeTraceManager(IProfileFolderProvider profileFolderProvider)
      : base(Variety.Exchange)
    {
      this.profileFolderProvider = profileFolderProvider;
      Initialize();
    }

    protected override string GetWriterPath(Variety variety)
    {
      // The variety name alone forms the file name, so Exchange gives Exchange.log.
      return Path.Combine(profileFolderProvider.LogFolderParent, string.Format("{0}.log", variety));
    }
  }
}
