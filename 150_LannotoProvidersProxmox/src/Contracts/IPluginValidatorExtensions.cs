/*
 * Adds SSH-backed overloads to IPluginValidator. Each one gathers the needed facts from the host
 * and then calls the validator's own method with them. The plugin version comes from dpkg, cluster
 * resources come from pvesh, and the owner id comes from the plugin info file. Both version
 * overloads compare against PluginSharedData.DebFileVersion.
 */
using System;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.Proxmox.Apis.PveshSupport;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.Proxmox.Installers;

namespace Lannoto.Providers.Proxmox.Contracts
{
    internal static class IPluginValidatorExtensions
    {
        internal static bool IsPluginCompatible(this IPluginValidator pluginValidator, SshSession sshSession, SshCommandProfile sshProfile, bool strictMatch = false)
        {
            // GetPluginVersion yields null when the package is not installed, and the shown
            // ProxmoxPluginManager implementation then reports the plugin as incompatible.
            return pluginValidator.IsPluginCompatible(ProxmoxPluginManager.GetPluginVersion(sshSession, sshProfile), PluginSharedData.DebFileVersion, strictMatch);
        }

        internal static bool IsPluginCompatible(this IPluginValidator pluginValidator, Version version, bool strictMatch = false)
        {
            return pluginValidator.IsPluginCompatible(version, PluginSharedData.DebFileVersion, strictMatch);
        }

        internal static bool IsPluginStorageAvailable(this IPluginValidator pluginValidator, SshSession sshSession, string node, SshCommandProfile sshProfile)
        {
            Pvesh service = new Pvesh(sshSession);

            var resources = service.GetResources(sshProfile);

            return pluginValidator.IsPluginStorageAvailable(resources, node);
        }

        internal static bool IsOwner(this IPluginValidator pluginValidator, SshSession sshSession, SshCommandProfile sshProfile, Guid sblInstallationStoreId)
        {
            // Guid.Empty comes back when the info file is missing or empty, so an unowned host
            // matches only an empty store id.
            var managedById = ProxmoxPluginManager.GetManagedById(sshSession, sshProfile);
            return pluginValidator.IsOwner(managedById, sblInstallationStoreId);
        }
    }
}
