/*
 * Writes REST service tracing to a single log file, RestService_Main.log, in the profile's log
 * folder parent, the only variety defined.
 */
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.TracingLogProvider
{
    public class RestServiceTraceManager : VarietyTraceManager<RestServiceTraceManager.Variety>
    {
        private readonly IProfileFolderProvider profileFolderProvider;

        public RestServiceTraceManager(IProfileFolderProvider profileFolderProvider)
            : base(Variety.Main)
        {
            // The provider is stored before Initialize runs, so GetWriterPath can use it from then
            // on.
            this.profileFolderProvider = profileFolderProvider;
            Initialize();
        }

        protected override string GetWriterPath(Variety variety)
        {
            return Path.Combine(profileFolderProvider.LogFolderParent, $"RestService_{variety}.log");
        }

        public enum Variety
        {
            Main
        }
    }
}
