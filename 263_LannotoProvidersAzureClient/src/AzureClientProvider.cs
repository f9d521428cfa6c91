/*
 * Pushes per-VM secondary retention days to the cloud storage behind each VM's secondary pools.
 * The async entry point starts the synchronous method on a delegate, and the callback ends that
 * call and logs anything it threw. The synchronous method works under one lock and one config unit
 * of work. It first groups a retention policy per cloud backup location, then sends each group
 * with one cloud storage provider call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Azure;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using RenvaNor.Contracts.CloudStorage;
using RenvaNor.Contracts.CloudStorage.Data;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Providers.AzureClient
{
	/// <summary>
	/// Sends the retention policies of virtual machines to the storage accounts of the cloud backup locations in their secondary pools.
	/// </summary>
	public class AzureClientProvider : IAzureClientProvider
	{
		private readonly IProviderFactory providerFactory;
		private readonly ILogProvider logProvider;
		/// <summary>
		/// Guards SendRetentionPolciesToAzure so overlapping runs, including those started in the
		/// background, execute one at a time.
		/// </summary>
		private readonly object lockObject = new object();

		public AzureClientProvider(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			if (providerFactory == null)
			{
				throw new ArgumentNullException(nameof(providerFactory));
			}

			// A null logger is replaced so every later Trace call can skip null checks.
			this.logProvider = logProvider ?? new BlankLogProvider();

			this.providerFactory = providerFactory;
		}

		public void SendRetentionPolciesToAzureAsync(List<RetentionPolicyUpdate> retentionPolicyUpdates)
		{
			try
			{
				// The delegate instance is also passed as the async state, so the callback can
				// recover it and call EndInvoke.
				SendRetentionPolciesToAzureDelegate sendRetentionPolciesToAzureDelegate = SendRetentionPolciesToAzure;

				sendRetentionPolciesToAzureDelegate
					.BeginInvoke(retentionPolicyUpdates, SendRetentionPoliciestoAzureCallback, sendRetentionPolciesToAzureDelegate);
			}
			catch (Exception retentionPoliciestoAzureCallbackError)
			{
				// Only failures in starting the background call land here; errors during the run
				// surface in the callback.
				this.logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Failed to transfer retention policies to azure", retentionPoliciestoAzureCallbackError);
			}
		}

		public void SendRetentionPolciesToAzure(List<RetentionPolicyUpdate> retentionPolicyUpdates)
		{
			lock (this.lockObject)
			{
				Dictionary<string, List<CloudVirtualMachineRetentionPolicy>> virtualMachinesByCloudBackupLocationId
					= new Dictionary<string, List<CloudVirtualMachineRetentionPolicy>>();

				using (IConfigUow uow = this.providerFactory.Config.GetConfigUow(true))
				{
					// Each update carries one retention value applied to all of its VM IDs.
					foreach (RetentionPolicyUpdate retentionPolicyUpdate in retentionPolicyUpdates)
					{
						foreach (string virtualMachineDbId in retentionPolicyUpdate.VirtualMachineDbIds)
						{
							// A failure on one VM is logged and skips only that VM, so the rest of
							// the batch still gets processed.
							try
							{
								VirtualMachine vm = uow.VirtualMachines.Get(virtualMachineDbId, false);
								Host host = uow.Hosts.Get(vm.HostId, false);
								// VMs without secondary pools contribute nothing.
								if (vm.SecondaryRepositoryPools != null
									&& vm.SecondaryRepositoryPools.Any())
								{
									// Get the list of pool-level backup locations
									List<BackupLocation> poolBacklocationLocations = new List<BackupLocation>();
									// Tracks pool IDs already expanded, so a VM listing pools A,
									// A, B calls GetByPoolId once for A and once for B.
									List<string> addedIds = new List<string>();
									foreach (BackupLocationPool vmPool in vm.SecondaryRepositoryPools)
									{
										// Only process the pool's backup locations once
										if (!addedIds.Contains(vmPool.ID))
										{
											poolBacklocationLocations.AddRange(uow.BackupLocations.GetByPoolId(vmPool.ID));

											addedIds.Add(vmPool.ID);
										}
									}

									// Update the cloud backup locations
									foreach (BackupLocation backupLocation in poolBacklocationLocations)
									{
										// Each location is reloaded by ID and kept only if it is a
										// CloudBackupLocation; other location types are ignored.
										if (uow.BackupLocations.Get(backupLocation.ID) is CloudBackupLocation cloudBackupLocation)
										{
											// Create the retention policy
											CloudVirtualMachineRetentionPolicy retentionPolicy
												= new CloudVirtualMachineRetentionPolicy
												{
													VirtualMachineIdentifier = new CloudVirtualMachineIdentifier(host.ClusterId, vm.VirtualMachineSystemId),
													RetentionDays = retentionPolicyUpdate.SecondaryRetentionDays
												};

											logProvider.Trace(
												this,
												System.Reflection.MethodInfo.GetCurrentMethod(),
												$"Adding VM Retention policy of {retentionPolicyUpdate.SecondaryRetentionDays} days for VM DB ID {vm.ID}");

											// Groups policies by cloud location ID: if VMs v1 and
											// v2 both resolve to location C, C maps to [p1, p2]
											// and gets a single upload below.
											if (virtualMachinesByCloudBackupLocationId.TryGetValue(cloudBackupLocation.ID, out List<CloudVirtualMachineRetentionPolicy> retentionPolicies))
											{
												retentionPolicies.Add(retentionPolicy);
											}
											else
											{
												virtualMachinesByCloudBackupLocationId.Add(
													cloudBackupLocation.ID,
													new List<CloudVirtualMachineRetentionPolicy>{retentionPolicy});
											}

											logProvider.Trace(
												this,
												System.Reflection.MethodInfo.GetCurrentMethod(),
												$"VM Retention policy of {retentionPolicyUpdate.SecondaryRetentionDays} days for VM DB ID {vm.ID} added");
										}
									}
								}
							}
							catch (Exception processError)
							{
								this.logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Failed to process VM DB ID " + virtualMachineDbId, processError);
							}
						}
					}

					// Runs only after every update is grouped, so each cloud location receives its
					// full list in one call.
					foreach (KeyValuePair<string, List<CloudVirtualMachineRetentionPolicy>> virtualMachinesInCloudBackupLocation in virtualMachinesByCloudBackupLocationId)
					{
						try
						{
							// Reloads the location from its ID to reach its credential; an ID that
							// no longer resolves to a cloud location is skipped silently.
							if (uow.BackupLocations.Get(virtualMachinesInCloudBackupLocation.Key) is CloudBackupLocation cloudBackupLocation)
							{
								this.logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Sending retention policies for {cloudBackupLocation}");

								CloudAccountDetails cloudAccountDetails
									= new CloudAccountDetails
									{
										ConnectionString = cloudBackupLocation.Credential.Password
									};

								this.providerFactory.GetCloudStorageProvider(cloudBackupLocation, logProvider)
									.UpdateRetentionPolicy(cloudAccountDetails, virtualMachinesInCloudBackupLocation.Value);
							}
						}
						catch (Exception sendError)
						{
							// A send failure is logged per location and does not stop the
							// remaining locations.
							this.logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Failed to send retention policies to " + virtualMachinesInCloudBackupLocation.Key, sendError);
						}
					}
				}
			}
		}

		/// <summary>
		/// Signature matches SendRetentionPolciesToAzure so it can be invoked asynchronously
		/// through BeginInvoke.
		/// </summary>
		private delegate void SendRetentionPolciesToAzureDelegate(List<RetentionPolicyUpdate> retentionPolicyUpdates);
		private void SendRetentionPoliciestoAzureCallback(IAsyncResult ar)
		{
			try
			{
				SendRetentionPolciesToAzureDelegate del = (SendRetentionPolciesToAzureDelegate)ar.AsyncState;
				// EndInvoke rethrows any exception the background run raised, which is then logged
				// below.
				del.EndInvoke(ar);
			}
			catch (Exception retentionPoliciestoAzureCallbackError)
			{
				this.logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Unhandled exception on TansferRetentionPoliciestoAzureCallback End Invoke", retentionPoliciestoAzureCallbackError);
			}
		}
	}
}
