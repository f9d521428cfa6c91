/*
 * Installs, removes and validates a Proxmox storage plugin on a host over SSH through one private
 * singleton, exposed both as the installer and as the validator. Installing follows a fixed order:
 * check the PVE version against controller options, refresh apt and create the working
 * directories, then read the owner id from the plugin info file. An unowned host is claimed, and a
 * host owned by another id is rejected. Only then is the local .deb streamed over stdin, installed
 * and registered as storage. Removal checks the version and ownership first. Both public entry
 * points wrap any non-ProxmoxException as EnvironmentCatchAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.Proxmox.Apis.PveshSupport;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.Ssh;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Castle.Core.Internal;
using Renci.SshNet;
using ClusterResource = Lannoto.Providers.Proxmox.Model.Pve.ClusterResource;

namespace Lannoto.Providers.Proxmox.Installers
{
    public class ProxmoxPluginManager : IPluginInstaller, IPluginValidator
    {
        /// <summary>
        /// The one instance behind both static properties, so the cached controller options are
        /// shared by every caller.
        /// </summary>
        private static readonly ProxmoxPluginManager Instance = new ProxmoxPluginManager();

        /// <summary>
        /// Deleted recursively after every install attempt, so nothing else should be kept in it.
        /// </summary>
        private const string TmpDir = "/tmp/Vellarel";
        private const string PluginDir = "/var/lib/dorvilin-vmb";

        private const string PluginInfoFileName = "plugininfo.altj";
        /// <summary>
        /// Holds the JSON PluginInfo that records which store id owns this host.
        /// </summary>
        private const string PluginInfoFullPath = PluginDir + "/" + PluginInfoFileName;

        /// <summary>
        /// Limits each stdin stream copy.
        /// </summary>
        private readonly TimeSpan        DefaultTimeout = TimeSpan.FromMinutes(2);
        private          IProxmoxControllerOptions _proxmoxControllerOptions;

        private const int DefaultBufferSize = 4096;

        public static IPluginInstaller PluginInstaller { get { return Instance; } }
        public static IPluginValidator PluginValidator { get { return Instance; } }

        private ProxmoxPluginManager() { }

        public void InstallPlugin(HostBase host, Guid sblInstallationStoreId, CancellationToken cancellation)
        {
            try
            {
                var connectionInfo = GetConnectionInfo(host);
                using var sshSession = new SshSession(connectionInfo);
                // The `with` copy keeps the ReasonableSync settings and adds the caller's
                // cancellation token.
                var sshProfile = SshCommandProfile.ReasonableSync with {Cancellation = cancellation};

                if (!IsPveVersionSupported(sshSession, sshProfile))
                {
                    throw new ProxmoxException(ProxmoxException.Codes.PveNotSupported);
                }

                // Runs before SetOwnership because it creates PluginDir, which the info file is
                // written into.
                PrepInstall(sshSession, sshProfile);

                Guid managedById = GetManagedById(sshSession, sshProfile);

                // An empty id (no file or empty file) lets this store claim the host. A matching
                // id falls through to install unchanged.
                if (CanTakeOwnership(managedById))
                {
                    SetOwnership(sshSession, sblInstallationStoreId, cancellation);
                }
                else if (!IsOwner(managedById, sblInstallationStoreId))
                {
                    Tracer.Error($"VMB {nameof(sblInstallationStoreId)}: {sblInstallationStoreId} is not the owner of this Proxmox. VMB owner is {managedById}",
                                 this);

                    throw new ProxmoxException(ProxmoxException.Codes.OwnershipViolation);
                }

                // Plugin installation
                InstallDebViaStdin(sshSession, host, sshProfile);


            }
            catch (Exception ex) when (!(ex is ProxmoxException))
            {
                // The filter lets PveNotSupported, OwnershipViolation and other ProxmoxException
                // codes pass unchanged. SSH, IO and other failures become EnvironmentCatchAll,
                // with the original kept as the inner exception.
                throw new ProxmoxException(ProxmoxException.Codes.EnvironmentCatchAll, ex);
            }
        }

        public void UninstallPlugin(HostBase host, Guid sblInstallationStoreId, CancellationToken cancellation)
        {
            try
            {
                var connectionInfo = GetConnectionInfo(host);
                using var sshSession = new SshSession(connectionInfo);
                var sshProfile = SshCommandProfile.ReasonableSync with {Cancellation = cancellation};

                if (!IsPveVersionSupported(sshSession, sshProfile))
                {
                    throw new ProxmoxException(ProxmoxException.Codes.PveNotSupported);
                }

                // Reads the info file again, so a host with no recorded owner fails this check
                // unless the given id is Guid.Empty.
                if (!this.IsOwner(sshSession, sshProfile, sblInstallationStoreId))
                {
                    throw new ProxmoxException(ProxmoxException.Codes.OwnershipViolation);
                }

                Uninstall(sshSession, host, cancellation);
            }
            catch (Exception ex) when (!(ex is ProxmoxException))
            {
                throw new ProxmoxException(ProxmoxException.Codes.EnvironmentCatchAll, ex);
            }
        }

        /// <summary>
        /// In the non-strict case the version needs the same major number and must be no older.
        /// With 2.3.0 expected, 2.4.1 passes while 2.2.9 and 3.0.0 fail. Strict mode uses
        /// Version.Equals, which treats 2.3 and 2.3.0 as different.
        /// </summary>
        public bool IsPluginCompatible(Version version, Version expectedVersion, bool strictMatch = false)
        {
            Tracer.Debug("Version info", new Dictionary<string, object> {{"Current", version}, {"Expected", expectedVersion}}, this);
            if (version == null)
            {
                return false;
            }
            if (!strictMatch)
            {
                return version.Major == expectedVersion.Major && version >= expectedVersion;
            }
            return version.Equals(expectedVersion);
        }

        public bool IsPluginStorageAvailable(IEnumerable<ClusterResource> resources, string node)
        {
            var store = GetVmbStore(resources, node);
            // A missing store yields null, and so false; any status other than exactly "available"
            // also fails.
            return store?.Status == "available";
        }

        public bool IsOwner(Guid managedById, Guid sblInstallationStoreId)
        {
            return managedById == sblInstallationStoreId;
        }

        private ConnectionInfo GetConnectionInfo(HostBase host)
        {
            // The cast assumes the host carries user/password credentials; only the first listed
            // port is used.
            var credentials = (UserAccountCredential) host.Credentials;
            return new PasswordConnectionInfo(host.HostAddress,
                                              host.HostPorts.FirstOrDefault(),
                                              credentials.Username,
                                              credentials.Password);
        }

        private IProxmoxControllerOptions GetProxmoxControllerOptions()
        {
            // Loaded once under a lock and cached for the singleton's lifetime, so later option
            // changes are not picked up.
            lock (this)
            {
                if (_proxmoxControllerOptions == null)
                {
                    using var mgr = new OptionsManager(SblStoreHelper.GetInception());
                    _proxmoxControllerOptions = mgr.GetOption<IProxmoxControllerOptions>();
                }

                return _proxmoxControllerOptions;
            }
        }

        private bool IsPveVersionSupported(SshSession      sshSession,
                                           SshCommandProfile sshProfile)
        {
            var service     = new Pvesh(sshSession);
            // The Release string must parse as a dotted numeric version; otherwise the constructor
            // throws, and the public caller wraps that as EnvironmentCatchAll.
            var pveVersion  = new System.Version(service.GetVersion(sshProfile).Release);
            var isSupported = GetProxmoxControllerOptions().IsPveVersionAllowed(pveVersion);

            return isSupported;
        }

        private void InstallDebViaStdin(SshSession sshSession, HostBase host, SshCommandProfile sshProfile)
        {
            // Only an exact version match skips the copy. In that case the method just makes sure
            // the storage is registered.
            if (this.IsPluginCompatible(sshSession, sshProfile, true))
            {
                if (!this.IsPluginStorageAvailable(sshSession, host.HostName, sshProfile))
                {
                    AddStorage(sshSession, host.HostName, sshProfile);
                }
                Tracer.Trace($"Installed package {PluginSharedData.PluginName} already at version {PluginSharedData.DebFileVersion}. Skipping install.");
                return;
            }

            // Throws FileNotFoundException before anything is sent if the package is not beside
            // the entry assembly.
            var pluginDebPackagePath = FindLocalDebPackage();
            var remotePluginDebPackagePath  = LinuxPaths.Combine(TmpDir, PluginSharedData.DebFileName);

            // The remote `cat > path` writes whatever arrives on stdin into the file.
            using (var process = sshSession.StartInteractiveCommand(SshSession.QuoteCommand("cat > {0}", new[] {remotePluginDebPackagePath}), sshProfile))
            {
                // Disposing stdin ends cat's input, so the remote file is complete before the
                // command is marked successful.
                using (var stdin = process.InputStream)
                using (var localPluginDebStream = File.OpenRead(pluginDebPackagePath))
                {
                    ControlledStream.CopyTo(localPluginDebStream, stdin, DefaultBufferSize, sshProfile.Cancellation, DefaultTimeout);
                }
                process.SetSuccessful();
            }

            var sh = sshSession.Shell;

            // Checks only that the file exists, not its size or content.
            if (!sh.FileExists(remotePluginDebPackagePath, sshProfile))
            {
                throw new InvalidOperationException("Remote deb file transfer failed. Could not find debian file on remote host.");
            }

            try
            {
                // --allow-downgrades lets the bundled package replace a newer installed version,
                // which is a case the strict check sends here.
                sshSession.ExecuteCommand(SshSession.QuoteCommand("apt-get -y --allow-downgrades install {0}", new[] {remotePluginDebPackagePath}), sshProfile);
            }
            finally
            {
                // A failed cleanup is only logged, so it neither hides an install exception nor
                // fails a good install.
                try
                {
                    sh.RemoveEverythingRecursively(TmpDir, sshProfile);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to clean temporary directory '" + TmpDir + "': " + ex.Message, this);
                }
            }

            // Runs after apt-get so the plugin type exists when the storage is added.
            AddStorage(sshSession, host.HostName, sshProfile);

            Tracer.Trace($"Installed {PluginSharedData.PluginName} version {PluginSharedData.DebFileVersion}", this);
        }

        private void Uninstall(SshSession sshSession, HostBase host, CancellationToken cancellation)
        {
            var sshProfile = SshCommandProfile.ReasonableSync with {Cancellation = cancellation};
            // Returns early when dpkg reports no package; the info file is then left in place.
            if (GetPluginVersion(sshSession, sshProfile) == null)
            {
                return;
            }

            var service = new Pvesh(sshSession);

            // Matches on plugin type and node only, so every storage of this plugin type on the
            // node is removed, whatever its name.
            foreach (var vmbStorage in service.GetResources(sshProfile).Where(r => r.Type == ClusterResource.TypeEnum.Storage && r.Plugintype == PluginSharedData.StorageType && r.Node == host.HostName))
            {
                sshSession.ExecuteCommand("pvesm remove " + vmbStorage.Storage, sshProfile);
            }

            sshSession.ExecuteCommand($"apt-get -y remove {PluginSharedData.PluginName}", sshProfile);
            RemovePluginContent(sshSession);
        }

        private void PrepInstall(SshSession sshSession, SshCommandProfile sshProfile)
        {
            // NoThrow keeps a failed package-list refresh from aborting the install.
            sshSession.ExecuteCommand("apt-get update", sshProfile with {CommandFlags = SshCommandFlags.NoThrow});

            var sh = sshSession.Shell;
            if (!sh.DirectoryExists(TmpDir, sshProfile))
            {
                sh.MkDir(TmpDir, sshProfile, true);
            }
            if (!sh.DirectoryExists(PluginDir, sshProfile))
            {
                sshSession.ExecuteCommand(SshSession.QuoteCommand("mkdir -m=740 -p {0}", new[] {PluginDir}), sshProfile);
            }
        }

        private static string FindLocalDebPackage()
        {
            string debPackagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), PluginSharedData.DebFileName);
            if (!File.Exists(debPackagePath))
            {
                throw new FileNotFoundException("Local deb not found", debPackagePath);
            }
            return debPackagePath;
        }

        private void AddStorage(SshSession sshSession, string node, SshCommandProfile sshProfile)
        {
            // Three cases: a missing store is added, a store that is not available throws
            // NotSupportedException, and an available store is left as it is.
            var store = GetVmbStore(sshSession, node);
            if (store == null)
            {
                sshSession.ExecuteCommand("pvesm add dorvilin-vmb dorvilin-vmb-store", sshProfile);
                return;
            }

            if (store.Status != "available")
            {
                Tracer.Error("Storage dorvilin-vmb-store status is " + store.Status, this);
                throw new NotSupportedException("VMB store in not available");
            }
        }

        private static ClusterResource GetVmbStore(IEnumerable<ClusterResource> resources, string node)
        {
            // SingleOrDefault throws if more than one resource matches.
            return resources.SingleOrDefault(r => r.Type == ClusterResource.TypeEnum.Storage && r.Plugintype == PluginSharedData.StorageType && r.Storage == PluginSharedData.StorageName && r.Node == node);
        }

        private static ClusterResource GetVmbStore(SshSession sshSession, string node)
        {
            var service = new Pvesh(sshSession);

            // Uses ReasonableSync rather than the caller's profile, so the caller's cancellation
            // does not apply to this query.
            return GetVmbStore(service.GetResources(SshCommandProfile.ReasonableSync), node);
        }

        private void SetOwnership(SshSession sshSession, Guid sblInstallationStoreId, CancellationToken cancellation)
        {
            try
            {
                PluginInfo pluginInfo = new PluginInfo {SblInstallationStoreId = sblInstallationStoreId};
                using (var memStream = new MemoryStream())
                {
                    JsonSerializer.Serialize(memStream, pluginInfo);
                    memStream.Position = 0;
                    // `install` reads /dev/stdin and creates the file owned by root with mode 640.
                    using (InteractiveCommand interactiveCommand = sshSession.StartInteractiveCommand(SshSession.QuoteCommand("install -m 640 -o root -g root /dev/stdin {0}", new[] {PluginInfoFullPath}),
                                                                    SshCommandProfile.ReasonableInteractive))
                    using (ControlledStream inputStream = interactiveCommand.InputStream)
                    {
                        ControlledStream.CopyTo(memStream,
                                                inputStream,
                                                DefaultBufferSize,
                                                cancellation,
                                                DefaultTimeout);
                        // Closing stdin gives `install` the end of input it needs to finish
                        // writing.
                        inputStream.Flush();
                        inputStream.Close();
                        // The copy alone applies the cancellation token; the command itself runs
                        // under ReasonableInteractive.
                        interactiveCommand.SetSuccessful();
                        ((Releasable) interactiveCommand).Release();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to take ownership", ex, this);
                throw;
            }
        }

        private void RemovePluginContent(SshSession sshSession)
        {
            sshSession.ExecuteCommand($"rm -f {PluginInfoFullPath}", SshCommandProfile.ReasonableSync);
        }

        public static Version GetPluginVersion(SshSession sshSession, SshCommandProfile sshProfile)
        {
            // Exit code 1 is accepted because dpkg-query returns it when the package is unknown,
            // and the resulting empty output maps to null.
            var version = sshSession.ExecuteCommand("dpkg-query -W -f='${Version}' " + PluginSharedData.PluginName, sshProfile with {SuccessExitCodes = new[] {0, 1}}).Command.Result;

            return string.IsNullOrEmpty(version) ? null : new Version(version);
        }

        public static Guid GetManagedById(SshSession sshSession, SshCommandProfile sshProfile)
        {
            if (!sshSession.Shell.FileExists(PluginInfoFullPath, sshProfile))
            {
                return Guid.Empty;
            }

            try
            {
                var commandOutcome = sshSession.ExecuteCommand(SshSession.QuoteCommand("cat {0}", new[] {PluginInfoFullPath}), sshProfile);
                var data = commandOutcome.Command.Result;
                if (string.IsNullOrEmpty(data))
                {
                    return Guid.Empty;
                }

                // Default serializer options are used here and in SetOwnership, so the property
                // name written there is the one read here.
                PluginInfo pluginInfo = JsonSerializer.Deserialize<PluginInfo>(data) ?? throw new InvalidOperationException("Plugin info file could not be deserialized.");
                return pluginInfo.SblInstallationStoreId;
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed reading plugin info file", ex);
                throw;
            }
        }

        /// <summary>
        /// Guid.Empty is the unowned marker that GetManagedById returns for a missing or empty info
        /// file.
        /// </summary>
        public static bool CanTakeOwnership(Guid managedById)
        {
            return managedById == Guid.Empty;
        }
    }

    /// <summary>
    /// The JSON payload of the plugin info file; RenderTo exposes the id for tracing.
    /// </summary>
    [DataContract]
    sealed class PluginInfo : IRenderableAsProperties
    {
        [DataMember]
        public Guid SblInstallationStoreId { get; set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(SblInstallationStoreId)] = SblInstallationStoreId;
        }
    }
}
