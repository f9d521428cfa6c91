/*
 * Runs Proxmox pvesh get commands over an existing SSH session and turns their JSON output into
 * model objects. Each query builds an API path, quotes it with SshSession.QuoteCommand, and adds
 * --human-readable=false and --output-format=json so the output is machine-readable. The text of
 * the command result then goes to PveModelContext.DeserializeFromString. GetModel is the shared
 * path: the typed getters only choose the path and the return type. GetStorageContent builds its
 * own command line when a content filter is given.
 */
using System.Linq;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Apis.PveshSupport
{
    /// <summary>
    /// Because this is a readonly ref struct, it cannot be boxed, stored in a class field, captured
    /// by a lambda or kept across an await, so it only lives for a run of calls on the stack.
    /// </summary>
    public readonly ref struct Pvesh
    {
        public readonly ITraceSource Tracer;
        public readonly SshSession Ssh;

        public Pvesh(SshSession sshSession, ITraceSource tracer = null)
        {
            // The fallback source is read from TraceContext.Current once, at construction, not on
            // each call.
            Tracer = tracer ?? TraceContext.Current.Source;
            Ssh = sshSession;
        }

        public SshCommandOutcome Get(string apiPath, SshCommandProfile sshProfile)
            => Ssh.ExecuteCommand($"pvesh get {Quote(apiPath)} --human-readable=false --output-format=json", sshProfile);

        private static string Quote(string value)
            => SshSession.QuoteCommand("{0}", value);


        /// <summary>
        /// Returns the SSH outcome together with the model so callers can also inspect the command;
        /// the JSON comes from outcome.Command.Result.
        /// </summary>
        public (SshCommandOutcome, T) GetModel<T>(string apiPath, SshCommandProfile sshProfile)
        {
            var outcome = Get(apiPath, sshProfile);
            var jsonModel = outcome.Command.Result;
            var model = PveModelContext.DeserializeFromString<T>(jsonModel);
            return (outcome, model);
        }

        /// <summary>
        /// Requests the cluster resources from pvesh API and returns the parsed ClusterResources model
        /// </summary>
        public ClusterResource[] GetResources(SshCommandProfile sshProfile)
            => GetModel<ClusterResource[]>("/cluster/resources", sshProfile).Item2;

        public StorageContent[] GetStorageContent(string node, string storageId, SshCommandProfile sshProfile,
            string filterByContent = null)
        {
            var apiPath = $"/nodes/{node}/storage/{storageId}/content";
            // With no filter, the plain GetModel path is used; otherwise the filter is quoted on
            // its own and passed as --content. For example, node pve1 and storage local give
            // /nodes/pve1/storage/local/content.
            if (filterByContent == null)
                return GetModel<StorageContent[]>(apiPath, sshProfile).Item2;
            var outcome = Ssh.ExecuteCommand(
                $"pvesh get {Quote(apiPath)} --content={Quote(filterByContent)} --human-readable=false --output-format=json",
                sshProfile);
            return PveModelContext.DeserializeFromString<StorageContent[]>(outcome.Command.Result);
        }

        public PveVersion GetVersion(SshCommandProfile sshProfile)
            => GetModel<PveVersion>("/version", sshProfile).Item2;

        /// <summary>
        /// Requests the cluster status from pvesh API and returns the parsed ClusterStatus model
        /// </summary>
        public ClusterStatus[] GetClusterStatus(SshCommandProfile sshProfile)
            => GetModel<ClusterStatus[]>("/cluster/status", sshProfile).Item2;

        /// <summary>
        /// Returns the parsed config and the raw JSON text it came from, in that order.
        /// </summary>
        public (VmConfig, string) GetVmConfig(string node, long vmId, SshCommandProfile sshProfile)
        {
            var (outcome, config) = GetModel<VmConfig>($"/nodes/{node}/qemu/{vmId}/config", sshProfile);
            return (config, outcome.Command.Result);
        }

        public VmStatus GetVmStatus(string node, long vmId, SshCommandProfile sshProfile)
            => GetModel<VmStatus>($"/nodes/{node}/qemu/{vmId}/status/current", sshProfile).Item2;

        public VolumeAttributes GetVolumeAttributes(string node, string storageId, string volumeName, SshCommandProfile sshProfile)
            => GetModel<VolumeAttributes>($"/nodes/{node}/storage/{storageId}/content/{volumeName}", sshProfile).Item2;

        /// <summary>
        /// Splits a combined volume id with PveUtil.SplitVolumeId into a storage id and a volume
        /// name, then delegates to the four-argument overload.
        /// </summary>
        public VolumeAttributes GetVolumeAttributes(string node, string volume, SshCommandProfile sshProfile)
        {
            var (storage, volumeId) = PveUtil.SplitVolumeId(volume);
            return GetVolumeAttributes(node, storage, volumeId, sshProfile);
        }

    }
}
