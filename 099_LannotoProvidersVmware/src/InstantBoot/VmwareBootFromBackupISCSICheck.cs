/*
 * Inspects and removes iSCSI static targets on VMware hosts through vSphere sessions. Both public
 * operations follow the same steps: open a session, find the HostSystem object through a temporary
 * container view, read its storage device info, and take its first iSCSI adapter. CleanupISCSI
 * groups open-port records by host address and name and handles each group with one session. For
 * each group it deletes the matching static targets and rescans the adapter. ISCSIPortalExists
 * instead filters candidate ports against the targets already configured for this machine's IPv4
 * address. Failures are reported as exceptions carrying coded message strings.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;



using Lannoto.Contracts.Interfaces.InstantBoot;

namespace Lannoto.Providers.Vmware.InstantBoot {
	public sealed class VmwareBootFromBackupISCSICheck : IBootFromBackupISCSICheck {
        /// <summary>
        /// Asks the property collector for the host's configManager.storageSystem and returns the
        /// reference found, or null if none comes back. Every failure, including the explicit
        /// null-result check, is rethrown as the coded VMW_009 message, and the inner exception is
        /// dropped.
        /// </summary>
        private static Vim25Api.ManagedObjectReference GetStorageSystem(Vim25Api.ManagedObjectReference hostMO, SessionManager vsphereSession) {
            try {
                var util = vsphereSession.ServiceContent.propertyCollector;
                var request = new Vim25Api.RetrievePropertiesExRequest(util, new[] { new Vim25Api.PropertyFilterSpec {
                    objectSet = new[] { new Vim25Api.ObjectSpec{obj = hostMO}},
                    propSet = new[] {new Vim25Api.PropertySpec {
                        type = "HostSystem",
                        pathSet = new[] {"configManager.storageSystem"}
                    }}
                }}, new Vim25Api.RetrieveOptions());

                var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request);
                if(retrieveResult == null || retrieveResult.returnval == null) {
                    throw new Exception("Could not load config");
                }

                // Flattens the property lists of all returned objects, keeps only values that are
                // managed object references, and takes the first. Only one path is requested, so
                // that value is the storage system.
                return retrieveResult.returnval.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new {oc, dp}).Where(a => a.dp.val is Vim25Api.ManagedObjectReference).Select(a => a.dp).Select(dp => (Vim25Api.ManagedObjectReference)dp.val).FirstOrDefault();
            } catch (System.Exception) {
                throw new System.Exception("ALTERR_INSTANTBOOT_VMW_009");
            }
        }

		/// <summary>
		/// removed is always assigned, even when every group fails. A group lands in it only if its
		/// pass reaches the end without throwing. Groups whose adapter has no configured static
		/// targets leave through continue and are not added.
		/// </summary>
		public void CleanupISCSI(OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed) {
			removed = new OpenIscsiPortsInfo();
			// remove duplicates
			foreach (var env in info.OpenIscsiPorts.Select(x => x.HostAddress + "|" + x.HostName).Distinct()) {
				try {
                    // This array cannot be empty, because env was built from the same list.
                    // hosts[0] supplies the connection details and host name for the whole group,
                    // so entries that share an address and name but differ in IscsiPort are
                    // handled with a single session.
                    var hosts = info.OpenIscsiPorts.Where(x => x.HostAddress + "|" + x.HostName == env).ToArray();
                    using (var vsphereSession = new SessionManager(hosts[0].HostAddress, hosts[0].SsoAddress, hosts[0].HostUsername, hosts[0].HostPassword, hosts[0].HostPorts, hosts[0].SsoCertificatePath, hosts[0].SsoCertificatePrivateKeyPassword, hosts[0].SsoUseDefaultCertificate, new BlankLogProvider())) {
                        // get hostname (might be alias in info object if added with an ip)
						Vim25Api.ManagedObjectReference hostMO;
						try {
						    var viewMgr = vsphereSession.ServiceContent.viewManager;
						    // The view is recursive from the root folder and limited to HostSystem
						    // objects, so hosts nested under datacenters and clusters are
						    // included.
						    var createRequest = new Vim25Api.CreateContainerViewRequest(viewMgr, vsphereSession.ServiceContent.rootFolder, new[] { "HostSystem" }, true);
						    var containerView = vsphereSession.VimService.CreateContainerView(createRequest).returnval;

						    try {
						        var util = vsphereSession.ServiceContent.propertyCollector;
						        var prReq = new Vim25Api.RetrievePropertiesExRequest(util, new[] { new Vim25Api.PropertyFilterSpec {
                                    objectSet = new[] {new Vim25Api.ObjectSpec {
                                        // skip = true keeps the view itself out of the results.
                                        // Only the hosts reached by traversing its "view" property
                                        // are returned, each with just its name.
                                        obj = containerView,
                                        skip = true,
                                        selectSet = new[] {new Vim25Api.TraversalSpec {
                                            name = "traverseEntities",
                                            path = "view",
                                            skip = false,
                                            type = "ContainerView"
                                        }}
                                    }},
                                    propSet = new[] {new Vim25Api.PropertySpec {
                                        type = "HostSystem",
                                        pathSet = new[] {"name"}
                                    }}
                                }}, new Vim25Api.RetrieveOptions());

						        var objects = vsphereSession.VimService.RetrievePropertiesEx(prReq).returnval;

						        // Against vCenter the host is chosen by exact name match with
						        // hosts[0].HostName. On any other endpoint the first HostSystem
						        // that has a name property is used, without comparing names.
						        hostMO = objects == null ? null : vsphereSession.ServiceContent.about.apiType == "VirtualCenter" ? objects.objects.Where(obj => obj.propSet.Any(prop => prop.name == "name" && ((string)prop.val) == hosts[0].HostName)).Select(obj => obj.obj).FirstOrDefault() : objects.objects.Where(obj => obj.propSet.Any(prop => prop.name == "name")).Select(obj => obj.obj).FirstOrDefault();
						    } finally {
						        // Runs even when the retrieval throws, so the server-side view is
						        // always destroyed.
						        vsphereSession.VimService.DestroyView(containerView);
						    }
						} catch (System.Exception) {
							// Lookup errors become VMW_008. A lookup that succeeds but finds no
							// host is reported separately as VMW_015, with the host name appended
							// after the "|^|" separator.
							throw new System.Exception("ALTERR_INSTANTBOOT_VMW_008");
						}
						if (hostMO == null) {
							throw new System.Exception("ALTERR_INSTANTBOOT_VMW_015" + "|^|" + hosts[0].HostName);
						}

						Vim25Api.HostStorageDeviceInfo hostStorageDeviceInfo;
						try {
						    var util = vsphereSession.ServiceContent.propertyCollector;
						    var request = new Vim25Api.RetrievePropertiesExRequest(util, new[] { new Vim25Api.PropertyFilterSpec {
						    	objectSet = new[] { new Vim25Api.ObjectSpec{obj = hostMO}},
                                propSet = new[] {new Vim25Api.PropertySpec {
                                    type = "HostSystem",
                                    pathSet = new[] {"config.storageDevice"}
                                }}
                            }}, new Vim25Api.RetrieveOptions());

						    var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request);
						    if(retrieveResult == null || retrieveResult.returnval == null) {
						        throw new Exception("Could not load config");
						    }

						    // Same flattening as in GetStorageSystem, but this keeps the first
						    // HostStorageDeviceInfo value.
						    hostStorageDeviceInfo = retrieveResult.returnval.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new {oc, dp}).Where(a => a.dp.val is Vim25Api.HostStorageDeviceInfo).Select(a => a.dp).Select(dp => (Vim25Api.HostStorageDeviceInfo)dp.val).FirstOrDefault();
                        } catch (System.Exception) {
							throw new System.Exception("ALTERR_INSTANTBOOT_VMW_010");
						}
						if (hostStorageDeviceInfo == null) {
							throw new System.Exception("ALTERR_INSTANTBOOT_VMW_027");
						}
                        // Only the first iSCSI adapter is examined; any further iSCSI adapters on
                        // the host are left untouched.
                        var hba = hostStorageDeviceInfo.hostBusAdapter.OfType<Vim25Api.HostInternetScsiHba>().FirstOrDefault();
                        if (hba == null) {
							throw new System.Exception("ALTERR_INSTANTBOOT_VMW_028");
						}
						if (hba.configuredStaticTarget == null) {
							continue;
						}
						var staticTargets = hba.configuredStaticTarget.Where(x => x.address != null && hosts.Any(y => x.address.Equals(y.IpAddress) && ((!x.portSpecified && y.IscsiPort == 3260) || (x.portSpecified && x.port == y.IscsiPort)))).ToArray();
						if (staticTargets != null && staticTargets.Length > 0) {
                            // The storage system is looked up only when something matches. All
                            // matching targets are removed in one call, and the adapter is then
                            // rescanned so the host refreshes its devices.
                            var storageSystem = GetStorageSystem(hostMO, vsphereSession);
							if (storageSystem == null) {
								throw new System.Exception("ALTERR_INSTANTBOOT_VMW_016");
							}
                            var removeRequest = new Vim25Api.RemoveInternetScsiStaticTargetsRequest(storageSystem, hba.device, staticTargets);
                            vsphereSession.VimService.RemoveInternetScsiStaticTargets(removeRequest);
                            vsphereSession.VimService.RescanHba(storageSystem, hba.device);
                        }
					}
					// Reached only after the session has been disposed without error. The empty
					// catch lets the remaining groups continue when one fails; the failed group is
					// simply absent from removed.
					removed.OpenIscsiPorts.AddRange(hosts);
				} catch (System.Exception) {
				}
			}
		}

		/// <summary>
		/// Returns the first IPv4 address in the local machine's DNS host entry as text, or null
		/// when no network is available.
		/// </summary>
		public string LocalIPAddress(HostBase host = null) {
			if (!NetworkInterface.GetIsNetworkAvailable()) {
				return null;
			}
			var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
			var local_address = hostEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
			return local_address.ToString();
		}

		/// <summary>
		/// Returns the subset of ports that no static target on the restore host's first iSCSI
		/// adapter uses together with this machine's IPv4 address. If the adapter has no static
		/// targets, the input array is returned unchanged.
		/// </summary>
		public int[] ISCSIPortalExists(InstantBootParameters parameters, int[] ports) {
			// restore to and iscsi ip inaccessible through vpn so check target server
			var credential = (UserAccountCredential)parameters.RestoreToHost.Credentials;
            using (var vsphereSession = new SessionManager(parameters.RestoreToHost.HostAddress, parameters.RestoreToHost.SsoAddress, credential.Username, credential.Password, parameters.RestoreToHost.HostPorts.ToList(), parameters.RestoreToHost.SsoCertificatePath, parameters.RestoreToHost.SsoCertificatePrivateKeyPassword, parameters.RestoreToHost.SsoUseDefaultCertificate, new BlankLogProvider())) {
				if (!NetworkInterface.GetIsNetworkAvailable()) {
					throw new Exception("not connected to the network");
				}

				// Unlike LocalIPAddress, a missing IPv4 address here is reported with an exception
				// instead of being left null.
				var local_address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
				if (local_address == null) {
					throw new Exception("could not find local ip address");
				}
				var local_ip = local_address.ToString();

				Vim25Api.ManagedObjectReference hostMO;

				Vim25Api.HostStorageDeviceInfo hostStorageDeviceInfo;
				try {
					var viewMgr = vsphereSession.ServiceContent.viewManager;
					var createRequest = new Vim25Api.CreateContainerViewRequest(viewMgr, vsphereSession.ServiceContent.rootFolder, new[] { "HostSystem" }, true);
					var containerView = vsphereSession.VimService.CreateContainerView(createRequest).returnval;

					try {
						var util = vsphereSession.ServiceContent.propertyCollector;
						var prReq = new Vim25Api.RetrievePropertiesExRequest(util, new[] { new Vim25Api.PropertyFilterSpec {
                                objectSet = new[] {new Vim25Api.ObjectSpec {
                                    obj = containerView,
                                    skip = true,
                                    selectSet = new[] {new Vim25Api.TraversalSpec {
                                        name = "traverseEntities",
                                        path = "view",
                                        skip = false,
                                        type = "ContainerView"
                                    }}
                                }},
                                propSet = new[] {new Vim25Api.PropertySpec {
                                    type = "HostSystem",
                                    pathSet = new[] {"name"}
                                }}
                            }}, new Vim25Api.RetrieveOptions());

						var objects = vsphereSession.VimService.RetrievePropertiesEx(prReq).returnval;

						// Same host selection as in CleanupISCSI. On vCenter the name is matched
						// against RestoreToHost.HostName; otherwise the first named host is used.
						hostMO = objects == null ? null : vsphereSession.ServiceContent.about.apiType == "VirtualCenter" ? objects.objects.Where(obj => obj.propSet.Any(prop => prop.name == "name" && ((string)prop.val) == parameters.RestoreToHost.HostName)).Select(obj => obj.obj).FirstOrDefault() : objects.objects.Where(obj => obj.propSet.Any(prop => prop.name == "name")).Select(obj => obj.obj).FirstOrDefault();
					} finally {
						vsphereSession.VimService.DestroyView(containerView);
					}
				} catch (System.Exception) {
					throw new System.Exception("ALTERR_INSTANTBOOT_VMW_008");
				}
				if (hostMO == null) {
					throw new System.Exception("ALTERR_INSTANTBOOT_VMW_015" + "|^|" + parameters.RestoreToHost.HostName);
				}
				try {
					var util = vsphereSession.ServiceContent.propertyCollector;
					var request = new Vim25Api.RetrievePropertiesExRequest(util, new[] { new Vim25Api.PropertyFilterSpec {
						objectSet = new[] { new Vim25Api.ObjectSpec{obj = hostMO}},
                        propSet = new[] {new Vim25Api.PropertySpec {
                            type = "HostSystem",
                            pathSet = new[] {"config.storageDevice"}
                        }}
                    }}, new Vim25Api.RetrieveOptions());

					var retrieveResult = vsphereSession.VimService.RetrievePropertiesEx(request);
					if(retrieveResult == null || retrieveResult.returnval == null) {
						throw new Exception("Could not load config");
					}

					hostStorageDeviceInfo = retrieveResult.returnval.objects.Where(oc => oc.propSet != null).SelectMany(oc => oc.propSet, (oc, dp) => new {oc, dp}).Where(a => a.dp.val is Vim25Api.HostStorageDeviceInfo).Select(a => a.dp).Select(dp => (Vim25Api.HostStorageDeviceInfo)dp.val).FirstOrDefault();

				} catch (System.Exception) {
					throw new System.Exception("ALTERR_INSTANTBOOT_VMW_010");
				}
				// A successful query that returns no storage device info gets its own code,
				// VMW_027, which is distinct from the query failure code VMW_010.
				if (hostStorageDeviceInfo == null) {
					throw new System.Exception("ALTERR_INSTANTBOOT_VMW_027");
				}
                var hba = hostStorageDeviceInfo.hostBusAdapter.OfType<Vim25Api.HostInternetScsiHba>().FirstOrDefault();
				if (hba == null) {
					throw new System.Exception("ALTERR_INSTANTBOOT_VMW_028");
				}
				if (hba.configuredStaticTarget == null) {
					return ports;
				}
				// Targets at any other address are ignored, so ports used only toward other
				// servers still count as free.
				var staticTargets = hba.configuredStaticTarget.Where(x => x.address != null && x.address.Equals(local_ip)).ToArray();
				// An unspecified target port again counts as 3260. Example: ports {3260, 3261,
				// 3262} with local targets at no port and at 3262 gives {3261}.
				return ports.Where(port => !staticTargets.Any(x => (x.portSpecified && x.port == port) || (!x.portSpecified && 3260 == port))).ToArray();
			}
		}
	}
}
