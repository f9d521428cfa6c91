/*
 * Base plumbing for restoring a VM onto a Proxmox host over SSH, plus an iSCSI cleanup helper. The
 * abstract opera checks the VM name when it is built. Derived restores fill _vmConfig,
 * _includedDisks and _restoredDeviceNames. They then call DetermineVmId before any method that
 * runs "qm set", because _vmId stays 0 until then. CopyVmSettings and SetVmBootOrder replay the
 * backed-up configuration onto the new VM. ProxmoxBootFromBackupISCSICheck is a separate helper
 * that works per host over its own SSH sessions: it logs out of leftover iSCSI sessions, deletes
 * their node records and removes the matching Proxmox storage entries.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Attributes;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using static MoreLinq.Extensions.DistinctByExtension;

namespace Lannoto.Providers.Proxmox.Opera
{
    /// <summary>
    /// Restores a VM from backup. Call <see cref="FinishRestore"/> when all disks are restored.
    /// </summary>
    [TraceClass]
    public abstract class ProxmoxBaseRestoreOpera : ProxmoxOpera, IRenderableAsProperties
    {
        /// <summary>
        /// Setting names copied verbatim to the restored VM. Names not listed here, such as disks
        /// and "boot", are skipped by CopyVmSettings; only net settings get separate handling.
        /// </summary>
        private static readonly Regex CloneableVmSettingNameRegex = new Regex(
            @"^(acpi|affinity|agent|amd-sev|arch|archive|args|audio0|autostart|balloon|bios|bwlimit|cicustom|cipassword|citype|ciupgrade|ciuser|cores|cpu|cpulimit|cpuunits|description|force|freeze|hookscript|hostpci|hotplug|hugepages|import-working-storage|ipconfig[0-9]+|ivshmem|keephugepages|keyboard|kvm|live-restore|localtime|lock|machine|memory|migrate|migrate|nameserver|numa[0-9]*|onboot|ostype|parallel|pool|protection|reboot|rng0|scsihw|searchdomain|serial|shares|smbios1|smp|sockets|spice_enhancements|sshkeys|start|startdate|startup|tablet|tags|tdf|template|unique|usb|vcpus|vga|watchdog)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches NIC settings such as "net0" or "net12", which CopyVmSettings may copy with the
        /// link forced down.
        /// </summary>
        private static readonly Regex NetworkSettingNameRegex = new Regex(@"^net[0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// When true, every copied NIC gets link_down=1, so the restored VM starts without network
        /// traffic.
        /// </summary>
        private readonly bool _disableNic;
        internal readonly string _vmName;
        /// <summary>
        /// Backed-up VM configuration; it must be assigned before CopyVmSettings or SetVmBootOrder,
        /// which dereference it without a null check.
        /// </summary>
        internal VmConfiguration? _vmConfig;
        /// <summary>
        /// Target VM ID; it is 0 until DetermineVmId assigns a free one.
        /// </summary>
        internal long _vmId;
        internal IList<string>? _includedDisks;
        /// <summary>
        /// Filled by the derived class as each device is restored; SetVmBootOrder uses it to filter
        /// the boot order.
        /// </summary>
        internal readonly List<string> _restoredDeviceNames = new List<string>();

        protected ProxmoxBaseRestoreOpera(
            OperaTypes operaType,
            ConnectionInfo sshConnectionInfo,
            bool disableNic,
            string vmName,
            IProxmoxControllerOptions proxmoxOptions,
            ITraceSource? tracer = null)
            : base(operaType, sshConnectionInfo, proxmoxOptions, tracer)
        {
            _disableNic = disableNic;
            // The name is validated before anything is stored, so an invalid name throws
            // ArgumentException and no opera is created.
            if (!IsValidVmName(vmName))
            {
                var sb = new StringBuilder();
                sb.AppendLine("VM name can only contain the following:");
                sb.AppendLine("\t - Alphanumeric characters: A-Z, a-z, 0-9");
                sb.AppendLine("\t - Underscores \"_\" and Hyphens \"-\"");
                sb.AppendLine("\t - Maximum length is 50");
                sb.AppendLine("\t - Cannot be purely numeric");
                throw new ArgumentException(sb.ToString());
            }
            _vmName = vmName;
        }

        /// <summary>
        /// Exposes the restore parameters as trace properties; IncludedDisks may be null if it has
        /// not been set yet.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props["VmName"] = _vmName;
            props["IncludedDisks"] = _includedDisks;
            props["DisableNic"] = _disableNic;
        }

        /// <summary>
        /// Each setting follows one of three paths. Cloneable names are sent unchanged. Net
        /// settings are sent either unchanged or as a copy with link_down=1. Everything else is
        /// dropped. Each kept setting is one "qm set &lt;id&gt; --&lt;name&gt; &lt;attrs&gt;" call,
        /// with the raw attribute string passed as a quoted argument.
        /// </summary>
        internal void CopyVmSettings()
        {
            foreach (var vmSetting in _vmConfig!.Settings)
            {
                bool cloneSetting = false;
                if (CloneableVmSettingNameRegex.IsMatch(vmSetting.Name))
                {
                    cloneSetting = true;
                }
                else if (NetworkSettingNameRegex.IsMatch(vmSetting.Name))
                {
                    if (_disableNic == true)
                    {
                        // The change is made on a copy so the stored _vmConfig setting keeps its
                        // original attributes.
                        var editedVmSettings = new VmConfigSetting(vmSetting);
                        editedVmSettings.SetAttribute("link_down", "1");
                        Tracer.Debug("Copying '" + editedVmSettings.Name + "' (disabled)", this);
                        Ssh.ExecuteCommand(SshSession
                            .QuoteCommand($"qm set {_vmId} --{editedVmSettings.Name} {{0}}", editedVmSettings.RawAttributes),
                            SshCommandProfile.ReasonableSync with { CommandFlags = SshCommandFlags.ExitCode });
                    }
                    else
                    {
                        cloneSetting = true;
                    }
                }

                if (cloneSetting == true)
                {
                    Tracer.Debug("Copying '" + vmSetting.Name + "'", this);
                    Ssh.ExecuteCommand(SshSession.QuoteCommand($"qm set {_vmId} --{vmSetting.Name} {{0}}", vmSetting.RawAttributes),
                        SshCommandProfile.ReasonableSync with { CommandFlags = SshCommandFlags.ExitCode });
                }
            }
        }

        /// <summary>
        /// Rewrites the boot order to keep only restored devices, in their original order. For
        /// example, order "scsi0;ide2;net0" with only scsi0 restored becomes "scsi0". If no setting
        /// is named "boot", or it has no order, or nothing in it was restored, no command is sent.
        /// SingleOrDefault throws if "boot" appears more than once.
        /// </summary>
        internal void SetVmBootOrder()
        {
            var vmBoot = _vmConfig!.Settings.SingleOrDefault(key => key.Name == "boot");
            if (vmBoot != null)
            {
                // The clone keeps _vmConfig unchanged while the order attribute is edited.
                var newVmBoot = vmBoot.Clone();
                var orderAttribute = newVmBoot.GetAttribute("order", null);
                if (orderAttribute != null)
                {
                    var deviceArr = orderAttribute.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Where(device => _restoredDeviceNames.Contains(device));
                    var restoredDevices = deviceArr.ToList();
                    if (restoredDevices.Any())
                    {
                        newVmBoot.SetAttribute("order", string.Join(";", restoredDevices));
                        Tracer.Debug("Setting boot order", this);
                        Ssh.ExecuteCommand(SshSession.QuoteCommand($"qm set {_vmId} --{newVmBoot.Name} {{0}}", newVmBoot.RawAttributes),
                            SshCommandProfile.ReasonableSync with { CommandFlags = SshCommandFlags.ExitCode });
                    }
                }
            }
        }

        /// <summary>
        /// Picks the lowest free VM ID from 100 upward. The taken IDs are read from the cluster
        /// resource list. For example, if 100, 101 and 103 are taken, 102 is chosen.
        /// </summary>
        internal void DetermineVmId()
        {
            var pveResources = GetPveResources(SshCommandProfile.ReasonableSync);
            // Resources without a Vmid (such as nodes or storage) are ignored; a HashSet keeps
            // each lookup in the loop cheap.
            var takenVmIds = pveResources.Where(res => res.Vmid != null).Select(res => res.Vmid!.Value).ToHashSet();
            // See also: https://pve.proxmox.com/pve-docs/qm.1.html
            const int MinNewVmId = 100;
            const int MaxNewVmId = 999999999;
            for (long newVmId = MinNewVmId; newVmId <= MaxNewVmId; newVmId++)
            {
                if (!takenVmIds.Contains(newVmId))
                {
                    Tracer.Verbose("New VM ID is " + newVmId, this);
                    _vmId = newVmId;
                    return;
                }
            }

            // This is reached only if every ID in the range is already in the taken set.
            throw new InvalidOperationException(FormattableString.Invariant($"All VM IDs are taken: {MinNewVmId} to {MaxNewVmId}"));
        }

        /// <summary>
        /// Only efidisk0 is changed: efitype=2m and pre-enrolled-keys=0 are added when absent, and
        /// values that are already present are kept.
        /// </summary>
        internal void HandleEfidisk0(VmConfigSetting setting)
        {
            if (setting.Name == "efidisk0")
            {
                EnsureAttributeIsSet(setting, "efitype", "2m");
                EnsureAttributeIsSet(setting, "pre-enrolled-keys", "0");
            }
        }

        private void EnsureAttributeIsSet(VmConfigSetting setting, string attrKey, string valueIfClear)
        {
            if (!setting.HasAttribute(attrKey))
            {
                Tracer.Debug("Setting " + attrKey + "=" + valueIfClear, this);
                setting.SetAttribute(attrKey, valueIfClear);
            }
        }

        /// <summary>
        /// Accepts letters, digits, dots and hyphens. A dot may not start or end the name, and
        /// ".-", "-." and ".." may not appear. The name must be non-empty, under 50 characters and
        /// not all digits. For example, "web-01" passes, while "123" and ".vm" fail.
        /// </summary>
        private bool IsValidVmName(string vmName)
        {
            var invalidCharsRegex = new Regex(@"^(?!.*(\.-|-\.|\.{2}))(?![.])(?!.*[.]$)[A-Za-z0-9.-]+$", RegexOptions.Compiled);
            var numericRegex = new Regex(@"^[0-9]+$", RegexOptions.Compiled);
            return !string.IsNullOrEmpty(vmName) &&
                vmName.Length < 50 &&
                invalidCharsRegex.IsMatch(vmName) &&
                !numericRegex.IsMatch(vmName);
        }
    }

    public sealed class ProxmoxBootFromBackupISCSICheck : IBootFromBackupISCSICheck
    {
        /// <summary>
        /// Hosts are deduplicated by address and name, and each is cleaned over its own SSH
        /// session, connecting on that entry's first port. Ports are added to removed only after
        /// their host is cleaned without an exception. Any failure is swallowed, so that host's
        /// entries are left out of removed.
        /// </summary>
        public void CleanupISCSI(OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed)
        {
            removed = new OpenIscsiPortsInfo();
            foreach (var host in info.OpenIscsiPorts.DistinctBy(x => new { x.HostAddress, x.HostName }))
            {
                try
                {
                    // Collects every entry for this host address together with its "ip:port"
                    // strings, which are used to pick out matching session lines.
                    var (sessions, ipPorts) = GetAllSessionsByCurrentHost(info, host.HostAddress);
                    using (var ssh = new SshSession(new PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), host.HostUsername, host.HostPassword)))
                    {
                        var iscsiSessions = ssh.ExecuteCommand($"iscsiadm -m session",
                            SshCommandProfile.ReasonableSync).Command.Result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        LogoutAndDeleteIscsiSessions(ssh, iscsiSessions, ipPorts);
                    }
                    removed.OpenIscsiPorts.AddRange(sessions);
                }
                catch 
                {
                    //do not delete from file when then next login attempt could succeed
                }
            }
        }

        /// <summary>
        /// Entries are matched by HostAddress alone, regardless of HostName.
        /// </summary>
        private (List<OpenIscsiPort>, List<string>) GetAllSessionsByCurrentHost(
            OpenIscsiPortsInfo info, 
            string currentHost)
        {
            var ret = new List<OpenIscsiPort>();
            var ipPorts = new List<string>();
            foreach (var rest in info.OpenIscsiPorts)
            {
                if (rest.HostAddress == currentHost)
                {
                    ret.Add(rest);
                    ipPorts.Add($"{rest.IpAddress}:{rest.IscsiPort}");
                }
            }
            return (ret, ipPorts);
        }
        
        private void LogoutAndDeleteIscsiSessions(
            SshSession ssh,
            string[] iscsiSessions,
            List<string> usedIpPorts)
        {
            var pvesh = new Apis.PveshSupport.Pvesh(ssh);
            var commandProfile = SshCommandProfile.ReasonableSync;
            var profile = commandProfile with { CommandFlags = SshCommandFlags.ExitCode };
            var storageContainers = pvesh.GetModel<StorageResponse[]>($"/storage --type iscsi", commandProfile).Item2;
            // A session line is kept when it contains any of the host's "ip:port" strings as a
            // substring.
            foreach (var session in iscsiSessions.Where(a => usedIpPorts.Any(b => a.Contains(b))))
            {
                // tcp: [3] 10.0.0.1:3260,1 iqn.2000-01.com.example:volume01
                var iqn = Regex.Match(session, @"(iqn\.[^\s]+)").Value;
                var ipPort = Regex.Match(session, @"(\d{1,3}(?:\.\d{1,3}){3}:\d+)").Value;
                           
                // The session is logged out before its node record is deleted.
                ssh.ExecuteCommand(SshSession.QuoteCommand("iscsiadm -m node --targetname {0} --portal {1} --logout", iqn, ipPort),
                        profile);
                ssh.ExecuteCommand(SshSession.QuoteCommand("iscsiadm -m node --op=delete --targetname {0} --portal {1}", iqn, ipPort),
                        profile);
                // Only a storage definition whose target and portal both match the session is
                // removed; if none matches, the pvesm step is skipped.
                var store = storageContainers.Where(i => i.Target == iqn && i.Portal == ipPort).FirstOrDefault()?.Storage;
                if (store != null)
                {
                    ssh.ExecuteCommand(SshSession.QuoteCommand($"pvesm remove {{0}}", store), profile);
                }
            }
        }

        /// <summary>
        /// Despite the name, this returns the candidate ports that are not in the host's
        /// listening-port list, keeping their input order. For example, listening ports 22 and 3260
        /// with candidates [3260, 3261] give [3261].
        /// </summary>
        public int[] ISCSIPortalExists(Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters parameters, int[] ports)
        {
            var sshConnectionInfo = GetSshConnectInfo(parameters.RestoreToHost);
            string iscsiPorts = string.Empty;
            using (var ssh = new SshSession(sshConnectionInfo))
                {
                    iscsiPorts = ssh.ExecuteCommand($"ss -tuln | awk '{{{{print $5}}}}' | grep -Eo '[0-9]+$' | sort -n | uniq",
                        SshCommandProfile.ReasonableSync).Command.Result;
                }

            // int.Parse throws if the pipeline outputs any line that is not an integer.
            HashSet<int> usedPortList = new HashSet<int>(iscsiPorts.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
            return ports.Where(p => !usedPortList.Contains(p)).ToArray();
        }

        /// <summary>
        /// Returns the first field of SSH_CLIENT, which is the address the host sees this SSH
        /// connection coming from; it is trimmed of the trailing newline.
        /// </summary>
        public string LocalIPAddress(Vmb.SharedContracts.Data.Config.HostBase host)
        {
            var sshConnectionInfo = GetSshConnectInfo(host);
            string iscsiPorts = string.Empty;
            using (var ssh = new SshSession(sshConnectionInfo))
            {
                iscsiPorts = ssh.ExecuteCommand($"echo $SSH_CLIENT | awk '{{print $1}}'",
                    SshCommandProfile.ReasonableSync).Command.Result.Trim();
            }
            return iscsiPorts;
        }
        /// <summary>
        /// The cast throws InvalidCastException unless the host's credentials are a
        /// UserAccountCredential. The port is the host's first listed port, or 0 when the list is
        /// empty.
        /// </summary>
        private Renci.SshNet.PasswordConnectionInfo GetSshConnectInfo(Vmb.SharedContracts.Data.Config.HostBase host)
        {
            var proxmoxCredential = (Vmb.SharedContracts.Data.Config.UserAccountCredential)(host.Credentials);
            return new PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), proxmoxCredential.Username, proxmoxCredential.Password);
        }
    }
}
