/*
 * Gives each traced component the relative path of the XML file its trace goes to, with one
 * subclass of the generic variety manager per component. Each override joins the logs folder name
 * with a file name. In most subclasses that name is a fixed prefix plus the enum member's name, so
 * renaming a member renames its file. The AOS manager instead takes the whole name from the
 * variety object.
 */
namespace Lannoto.Providers.TracingLogProvider
{
    using System.IO;
    using Lannoto.Common.Tracing;

    public class AgentTraceManager : VarietyTraceManager<AgentTraceManager.Variety>
    {
        public enum Variety
        {
            Agent,
            AgentDebug,
            RemoteCli,
            RemoteCliDebug,
        };

        protected override string GetWriterPath(Variety variety)
        {
            // For example, Variety.RemoteCliDebug gives "TraceAgent_RemoteCliDebug.xml" under the
            // logs folder.
            return Path.Combine(FilesystemWriter.LogsFolderName, "TraceAgent_" + variety.ToString() + ".xml");
        }
    }

    public class AosTraceManager : VarietyTraceManager<Contracts.OffsiteServer.AosTraceVariety>
    {
        protected override string GetWriterPath(Contracts.OffsiteServer.AosTraceVariety variety)
        {
            // No prefix or ".xml" extension is added here; TraceFileName must supply the complete
            // name.
            return Path.Combine(FilesystemWriter.LogsFolderName, variety.TraceFileName);
        }
    }

    public class AttachConfigTraceManager : VarietyTraceManager<AttachConfigTraceManager.Variety>
    {
        public new enum Variety
        {
            Exchange,
        };

        protected override string GetWriterPath(Variety variety)
        {
            // Exchange here becomes "TraceAttachConfig_Exchange.xml", a different file from the
            // Exchange manager's because the prefixes differ.
            return Path.Combine(FilesystemWriter.LogsFolderName, "TraceAttachConfig_" + variety.ToString() + ".xml");
        }
    }

    public class BackupAgentTraceManager : VarietyTraceManager<BackupAgentTraceManager.Variety>
    {
        public enum Variety
        {
            BackupAgentSetup,
            AnotherBackupAgentTrace,
        };

        protected override string GetWriterPath(Variety variety)
        {
            // This prefix puts "Trace" after the component, so BackupAgentSetup gives
            // "BackupAgentTrace_BackupAgentSetup.xml".
            return Path.Combine(FilesystemWriter.LogsFolderName, "BackupAgentTrace_" + variety.ToString() + ".xml");
        }
    }

    public class ExchangeTraceManager : VarietyTraceManager<ExchangeTraceManager.Variety>
    {
        /// <summary>
        /// Distinguishes different streams of operations that we trace.
        /// </summary>
        public enum Variety
        {
            Exchange,
        };

        protected override string GetWriterPath(Variety variety)
        {
            return Path.Combine(FilesystemWriter.LogsFolderName, "TraceExchange_" + variety.ToString() + ".xml");
        }
    }

    public class RestServiceTraceManager : VarietyTraceManager<RestServiceTraceManager.Variety>
    {
        public enum Variety
        {
            RestService,
        };

        protected override string GetWriterPath(Variety variety)
        {
            // With one member, this manager only ever writes "TraceRestService_RestService.xml".
            return Path.Combine(FilesystemWriter.LogsFolderName, "TraceRestService_" + variety.ToString() + ".xml");
        }
    }
}
