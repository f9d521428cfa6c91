/*
 * Checks and removes loopback iSCSI target portals on a Hyper-V host for instant boot. Both public
 * methods first require the MSiSCSI service to be running. They then list portals with the
 * Get-IscsiTargetPortal PowerShell command and keep only those at 127.0.0.1. One method reports
 * which requested ports have no such portal, and the other removes those portals with iscsicli.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Providers.Powershell;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Lannoto.Providers.HyperV
{
	public sealed class HyperVBootFromBackupISCSICheck : IBootFromBackupISCSICheck
	{
		public int[] ISCSIPortalExists(InstantBootParameters parameters, int[] ports)
		{
			try
			{
				using (ServiceController sc = new ServiceController("MSiSCSI"))
				{
					if (sc.Status != ServiceControllerStatus.Running)
					{
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050");
					}
				}
			}
			catch (Exception ex) when (ex.Message != "ALTERR_INSTANTBOOT_HYPERV_050")
			{
				// Only failures other than the not-running check reach here, such as a missing
				// service. They are wrapped under the same code, while the check's own exception
				// passes through unchanged.
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050", ex);
			}

			var ret = PowershellCommandBuilder.CreateCommand("Get-IscsiTargetPortal").Execute();
			if (ret == null) { throw new Exception("powershell returned null"); }

			// Iterating backwards keeps RemoveAt from shifting entries not yet visited.
			for (var i = ret.Count - 1; i >= 0; i--)
			{
				if (!"127.0.0.1".Equals((string)ret[i].Members["TargetPortalAddress"].Value))
				{
					ret.RemoveAt(i);
				}
			}

			// Returns the requested ports that have no loopback portal. For example, ports [3260,
			// 3261] with a portal on 3260 give [3261].
			return ports.Where(port => !ret.Any(x => port == (ushort)x.Members["TargetPortalPortNumber"].Value)).ToArray();
		}

		public void CleanupISCSI(OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed)
		{
			try
			{
				using (ServiceController sc = new ServiceController("MSiSCSI"))
				{
					if (sc.Status != ServiceControllerStatus.Running)
					{
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050");
					}
				}
			}
			catch (Exception ex) when (ex.Message != "ALTERR_INSTANTBOOT_HYPERV_050")
			{
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050", ex);
			}

			var ret = PowershellCommandBuilder.CreateCommand("Get-IscsiTargetPortal").Execute();
			if (ret == null) { throw new Exception("powershell returned null"); }

			for (var i = ret.Count - 1; i >= 0; i--)
			{
				if (!"127.0.0.1".Equals((string)ret[i].Members["TargetPortalAddress"].Value))
				{
					ret.RemoveAt(i);
				}
			}

			removed = new OpenIscsiPortsInfo();
			// Keeps distinct requested ports that do have a loopback portal, so iscsicli runs once
			// per port and never for a port with nothing to remove.
			var validPorts = info.OpenIscsiPorts.Select(x => x.IscsiPort).Distinct().ToArray().Where(port => ret.Any(x => port == (ushort)x.Members["TargetPortalPortNumber"].Value)).ToArray();
			for (var x = 0; x < validPorts.Length; x++)
			{
				var port = validPorts[x];
				try
				{
					Process iscsicli = new Process();
					// Monitor.Wait releases this lock while blocked, which lets the Exited handler
					// take it and pulse, so each iscsicli run finishes before the next port
					// starts.
					lock (iscsicli)
					{
						using (iscsicli)
						{
							iscsicli.StartInfo.FileName = "iscsicli";
							iscsicli.StartInfo.UseShellExecute = true;
							iscsicli.StartInfo.CreateNoWindow = true;
							iscsicli.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
							iscsicli.StartInfo.Arguments = "RemoveTargetPortal 127.0.0.1 " + port.ToString(CultureInfo.InvariantCulture);
							iscsicli.Exited += (sender, args) =>
							{
								lock (iscsicli)
								{
									Monitor.PulseAll(iscsicli);
								}
							};
							iscsicli.EnableRaisingEvents = true;
							iscsicli.Start();
							Monitor.Wait(iscsicli);
						}
					}
					// A port is recorded only if no exception occurred. The exit code is not
					// checked, and failures are swallowed so the remaining ports are still tried.
					removed.OpenIscsiPorts.AddRange(info.OpenIscsiPorts.Where(x => x.IscsiPort == port));
				}
				catch (Exception)
				{
					/* do nothing */
				}
			}
		}

		public string LocalIPAddress(HostBase host = null)
		{
			// Always throws, so this provider offers no local address.
			throw new NotSupportedException();
		}
	}
}
