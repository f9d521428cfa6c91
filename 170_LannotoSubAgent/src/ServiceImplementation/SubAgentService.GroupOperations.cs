/*
 * Handles the sub agent calls for item level restore cleanup and skipping, backup retention with a
 * tally of the space it freed, VSS file lists, VSS group controllers and queued group operations.
 * Every public method first checks the session token and turns the outcome into a
 * SubAgentServiceReturn; exceptions are logged and mapped to Failure with a method-specific error
 * code that wraps the original. VSS group controllers live in vssGroupOperationControllers, and
 * group operation controllers live in controllers, both keyed by job group ID and locked on every
 * access. StartGroupOperation reserves an ID with a null entry in controllers, queues a
 * JobGroupRemote and adds a null poll timestamp; StartGroupOperationController later swaps the
 * null for a started controller. Until that swap, AbortGroupOperation sees no controller for the
 * ID and reports Failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.GroupControllers;
using Lannoto.Resources.Strings;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Mappers;

namespace Lannoto.SubAgent.ServiceImplementation
{
	public partial class SubAgentService : ISubAgentService, ISubAgentConnectionManagement, ISubAgentControllerOperations, ISubAgentSnapshotOperations, ISubAgentHostEnvironmentOperations, ISubAgentRestoreOperations, ISubAgentItemLevelRestore, ISubAgentExchangeItemLevelRestore, ISubAgentMaintenance,ISubAgentErrorReport
	{

		/// <summary>
		/// Disposes all streamreader objects related to the virtual disk file when done with all the streams. Essentially a memory leak catch
		/// </summary>
		/// <param name="success">True if successfully disposed Filesystem object otherwise false</param>
		public SubAgentServiceReturn ItemLevelRestoreDisposeFilesystem(String sessionToken, String virtualDiskId, out Boolean success)
		{
			// Assigned before the token check so that a rejected token or a caught exception still
			// returns false.
			success = false;
			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					// The error code travels as the exception message, and the result is
					// IncorrectSessionToken rather than Failure, so callers can tell the two
					// apart.
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_160"));
				}



				// The provider's answer only reaches the out flag; the call still returns Success
				// when it is false, so callers must read both.
				success = this.providerFactory.ItemLevelRestoreProvider.DisposeFileStream(virtualDiskId);

				return Response.Map(SubAgentServiceReturnResult.Success);

			}
			catch (Exception ex)
			{
				// Exceptions are logged under this method's name before they are mapped, so the
				// log shows which call failed.
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				// The original exception is kept as the inner exception of the coded one.
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_077", ex));
			}
		}


		/// <summary>
		/// Skips processing the current item and moves on to the next
		/// </summary>
		/// <param name="success">True if the item was skipped successfully otherwise false</param>
		public SubAgentServiceReturn ItemLevelRestoreSkip(String sessionToken, String virtualDiskId, out Boolean success)
		{
			// Same pattern as the dispose call: false unless the provider reports that the skip
			// happened.
			success = false;

			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_161"));
				}



				// A false result here is not an error at the service level; the return is still
				// Success.
				success = this.providerFactory.ItemLevelRestoreProvider.Skip(virtualDiskId);

				return Response.Map(SubAgentServiceReturnResult.Success);

			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_078", ex));
			}
		}

		#region Ubtility

		/// <summary>
		/// Processes retention actions for the settings provided
		/// </summary>
		/// <param name="sessionToken">Session token from server</param>
		/// <param name="retentionParameters">List of retention paramters per VM</param>
		/// <param name="retentionResults">out List of retention results</param>
		/// <param name="spacesFreed">out dictionary containing the HostVmBackupLocationIdentifier as the key and bytes freed as the value</param>
		public SubAgentServiceReturn PerformRetention(String sessionToken, List<RetentionParameters> retentionParameters, out List<RetentionResults> retentionResults, out Dictionary<HostVmBackupLocationIdentifier, Int64> spacesFreed)
		{
			// Both outputs are created before the token check, so callers get empty collections
			// rather than null on any early return. Entries added before an exception stay in
			// them.
			retentionResults = new List<RetentionResults>();
			spacesFreed = new Dictionary<HostVmBackupLocationIdentifier, Int64>();

			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_162"));
				}


				// A null parameter list throws here and is reported as Failure with code 079.
				foreach (RetentionParameters retentionParameter in retentionParameters)
				{
					//Identifier for the object 
					HostVmBackupLocationIdentifier identifier = new HostVmBackupLocationIdentifier
					{
						HostId = retentionParameter.Host.ID,
						LocationId = retentionParameter.BackupLocation.ID,
						VirtualMachineSystemId = retentionParameter.VirtualMachine.VirtualMachineSystemId
					};

					//Grab an existing indentifier or a reference to null
					HostVmBackupLocationIdentifier dictionaryIdentifier = spacesFreed.Keys.FirstOrDefault(x => x.HostId.Equals(identifier.HostId, StringComparison.OrdinalIgnoreCase) && x.LocationId.Equals(identifier.LocationId, StringComparison.OrdinalIgnoreCase) && x.VirtualMachineSystemId.Equals(identifier.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase));

					//Grab size before. We need both in order to determine the space saved
					Int64 sizeBefore = FolderOp.GetSize(retentionParameter.VmBackupFolderPath);

					// Set on both branches below, so it always has a value by the time the freed
					// space is worked out.
					Int64 sizeAfter;
					//Either delete or perform retention and reclaim space. Add retention results to list to return
					if (retentionParameter.DeleteFolder)
					{
						// Deleting the whole folder frees everything measured before, so the space
						// freed equals sizeBefore.
						FolderOp.Delete(retentionParameter.VmBackupFolderPath);
						sizeAfter = 0;

						// A null entry keeps retentionResults aligned by index with
						// retentionParameters, because each parameter adds exactly one entry on
						// either branch.
						retentionResults.Add(null);
					}
					else
					{
						// The temporary folder exists only for this using block; the size is
						// measured inside it, and the folder is disposed before the next
						// parameter.
						using (IDisposableTemporaryFolderProvider disposableTemporaryFolderProvider = this.providerFactory.GetIDisposableTempFolderProvider(this.logProvider))
						{
							// A new retention provider is built for each parameter from the VM
							// backup folder, the temporary folder and the backup data database
							// file name.
							IRetentionProvider retentionProvider = this.providerFactory.GetIRetentionProvider(retentionParameter.VmBackupFolderPath, disposableTemporaryFolderProvider.FolderPath, this.providerFactory.BackupPathProvider.BackupDataDbFileName, this.logProvider);
							// Files older than DeleteOlderThan are handed to the provider, and its
							// result is stored at this parameter's index.
							retentionResults.Add(retentionProvider.PerformRetention(retentionParameter.DeleteOlderThan));

							//Grab size after and calculate space saved
							sizeAfter = FolderOp.GetSize(retentionParameter.VmBackupFolderPath);
						}
					}

					//If the key exists update the value otherwise insert it into the dictionary
					if (dictionaryIdentifier != null)
					{
						// Matches are found by a linear, case-insensitive scan of the keys rather
						// than by dictionary key equality, so IDs that differ only in case add to
						// the first key stored. Example: sizeBefore 500 and sizeAfter 200 add 300
						// to that key's running total.
						spacesFreed[dictionaryIdentifier] += (sizeBefore - sizeAfter);
					}
					else
					{
						// This is the first time this host, location and VM appear, so the key is
						// stored in the casing of this parameter.
						spacesFreed.Add(identifier, sizeBefore - sizeAfter);
					}
				}


				// Success is returned only after every parameter has been processed; any exception
				// stops the loop partway through.
				return Response.Map(SubAgentServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_079", ex));
			}
		}

		#endregion Ubtility

		/// <summary>
		/// Get file lists for all VM's
		/// </summary>
		public SubAgentServiceReturn VssGetFileLists(String sessionToken, List<VirtualMachine> virtualMachines, out List<VmVssDescriptor> fileListsOut)
		{
			// Stays null on an early return; after an exception it holds whatever the provider
			// assigned before failing.
			fileListsOut = null;

			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_165"));
				}
			   
				// The PRE log path is handed to the VSS provider together with the override file
				// paths below.
				String preSnapshotLogPath = this.providerFactory.GetVssLogPath("PRE");
				
				// All three override and provider list files are looked for under the profile's
				// OverrideFolderParent.
				String vssWriterOverridePath = Paths.Combine(this.providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
				String vssProviderEnableListPath = Paths.Combine(this.providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
				String vssProviderOverrideListPath = Paths.Combine(this.providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);
				
                // A new VSS backup provider is created for this call, covering all the given
                // virtual machines.
                IVssBackupProvider vssBackupProvider = this.providerFactory.GetVssBackupProviderInstance(virtualMachines, this.logProvider, preSnapshotLogPath, vssWriterOverridePath, vssProviderEnableListPath, vssProviderOverrideListPath);

				Exception ex;
				// The provider reports failure through an out exception instead of throwing.
				vssBackupProvider.GetFileLists(out fileListsOut, out ex);
				// The provider's exception is rethrown so the catch below logs it and maps it to
				// Failure with code 082.
				if (ex != null) throw ex;

				// Success is returned only when the provider reported no exception.
				return Response.Map(SubAgentServiceReturnResult.Success);
   
			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_082", ex));
			}

		}

		#region VSS Group operations

		/// <summary>
		/// Starts vss group operation 
		/// </summary>
        public SubAgentServiceReturn StartVssGroupOperation(String sessionToken, JobGroup jobGroup)
		{
			try
			{
                // Traced before the token check, so rejected calls are also logged.
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "");
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_166"));
				}
                
                // Holding the lock across the check, the add and Start keeps two calls with the
                // same group ID from both creating controllers.
                lock (vssGroupOperationControllers)
                {
                    if (vssGroupOperationControllers.ContainsKey(jobGroup.ID))
                    {
                        // The group ID is appended after a "|^|" separator to the error code.
                        return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_189" + "|^|" + jobGroup.ID)); //a controller with id=X already exists
                    }

                    // The controller gets the JobGroup itself, so later status calls read and
                    // change this same object.
                    VssGroupController controller = new VssGroupController(jobGroup,this.providerFactory, this.logProvider);
                    vssGroupOperationControllers.Add(jobGroup.ID, controller);
                    // Start runs while the lock is held, so other VSS group calls wait until it
                    // returns.
                    controller.Start();
                }
				return Response.Map(SubAgentServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_083", ex));
			}

		}

		/// <summary>
		/// Gets status of vss group operatin
		/// </summary>
        public SubAgentServiceReturn GetVssGroupOperationStatus(String sessionToken, String jobGroupId, Boolean vssRetryAbortMode, out OperationControllerStatus status, out Boolean vssRetryMode)
		{
			// Both outputs get defaults first, so an unknown ID or a bad token returns Inactive
			// and false.
			status = OperationControllerStatus.Inactive;
            vssRetryMode = false;
			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_167"));
				}

                lock (vssGroupOperationControllers)
                {
                    if (!vssGroupOperationControllers.ContainsKey(jobGroupId))
                    {
                        // An unknown group ID is reported as Failure, not as Inactive.
                        return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_191")); //no controller with this id exists
                    }
                    VssGroupController controller = vssGroupOperationControllers[jobGroupId];
                    // The status is read before the retry flags, so a failure in the inner try
                    // still returns a valid status.
                    status = controller.GetOperationStatus();

                    // Errors while toggling the retry flags are only logged; the call still
                    // returns Success with the status already read.
                    try
                    {
                        // The caller's abort flag is written into the controller's shared
                        // JobGroup, and the wait-for-retry flag is read back from it on the same
                        // call.
                        controller.JobGroup.EarlySnapshotDetails.EarlySnapshotAbortRetryMode = vssRetryAbortMode; //dynamic change the progress bar status text
                        vssRetryMode = controller.JobGroup.EarlySnapshotDetails.EarlySnapshotWaitForRetryMode;
                    }
                    catch (Exception e)
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cannot toggle VSS retry mode progress bar status.", e);
                    }

                }

				return Response.Map(SubAgentServiceReturnResult.Success);

			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_084", ex));
			}

		}

		/// <summary>
		/// Gets detailed status of operation
		/// </summary>
        public SubAgentServiceReturn GetVssGroupOperationDetails(String sessionToken, String jobGroupId, out JobGroup updatedJobGroup, out OperationControllerStatus status, out List<ErrorMessage> errors)
		{

			// All three outputs have defaults, so an early return gives null, an empty error list
			// and Inactive.
			updatedJobGroup = null;
			errors = new List<ErrorMessage>();
			status = OperationControllerStatus.Inactive;

			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_168"));
				}

                lock (vssGroupOperationControllers)
                {
                    // An unknown group ID is reported as Failure with its own code, 192.
                    if (!vssGroupOperationControllers.ContainsKey(jobGroupId))
                    {
                        return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_192")); //no controller with this id exists
                    }
                    VssGroupController controller = vssGroupOperationControllers[jobGroupId];
                    status = controller.GetOperationStatus();
                    // The JobGroup held by the controller is returned, not one built for this
                    // call. The errors list is never filled here.
                    updatedJobGroup = controller.JobGroup;
                }
				return Response.Map(SubAgentServiceReturnResult.Success);

			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_085", ex));
			}
		}
		
		#endregion - VSS Group operations

		#region Group Operations

		/// <summary>
		/// Reserves the job group ID, marks its jobs as remote, records the caller's address and
		/// queues the group; the controller is created later by StartGroupOperationController.
		/// </summary>
		public SubAgentServiceReturn StartGroupOperation(String sessionToken, JobGroup jobGroup)
		{
			try
			{
                
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "");
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_086"));
				}

				// This first duplicate check rejects a running or queued ID before any jobs are
				// changed.
				lock (this.controllers)
				{
					if (this.controllers.ContainsKey(jobGroup.ID))
					{
                        // Same error code and "|^|" ID suffix as the second check below.
                        return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_170" + "|^|" + jobGroup.ID)); //a controller with id=X already exists
					}
				}
				
                
                // The job list is locked while every job is marked remote.
                lock (jobGroup.JobList)
				{
                    foreach (Job job in jobGroup.JobList)
                    {
                        job.JobType.Remote = true;
                    }
				}

                // The address stays empty when the incoming message has no remote endpoint
                // property.
                String callerAddress = "";
                //get the callers ip address
                System.ServiceModel.Channels.MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
                // Reading OperationContext.Current works only inside a WCF call; outside one the
                // exception is caught and mapped to code 169.
                System.ServiceModel.Channels.RemoteEndpointMessageProperty endpointProperty = properties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

                if (endpointProperty != null)
                {
                    callerAddress = endpointProperty.Address;
                }
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "callerAddress: " + callerAddress);
               
                // The caller's address is kept with the group so the controller built later can be
                // given it.
                JobGroupRemote jobGroupRemote = new JobGroupRemote { JobGroup = jobGroup, CallerAddress = callerAddress };
                    
                // For groups that need an early snapshot, the VSS controller entry for this ID is
                // removed so StartVssGroupOperation can use the ID again. This is the only removal
                // from that dictionary in these methods.
                if (jobGroup.EarlySnapshotDetails.EarlySnapshotRequired) 
                {
                    lock (vssGroupOperationControllers)
                    {
                        if (vssGroupOperationControllers.ContainsKey(jobGroup.ID))
                        {
                            vssGroupOperationControllers.Remove(jobGroup.ID);
                        }
                    }
                }
                

                // We need to put a placeholder into the controllers list, to indicate that a job is already queued
                lock (this.controllers)
                {
                    // Checked again because the lock was released after the first check, and
                    // another call may have reserved the same ID in between.
                    if (this.controllers.ContainsKey(jobGroup.ID))
                    {
                        return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_170" + "|^|" + jobGroup.ID)); //a controller with id=X already exists
                    }
                    // The null value marks the ID as queued without a controller;
                    // AbortGroupOperation treats it as missing.
                    this.controllers.Add(jobGroup.ID, null);
                }

                lock (this.jobGroupsRemoteQueue)
                {
                    // Queued only after the placeholder is in place, so any queued group already
                    // has its ID reserved.
                    this.jobGroupsRemoteQueue.Add(jobGroupRemote);
                }
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Job enqueued"));

                // And add a null polling timestamp in the polling timestamps list
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Adding JobGroup: {0} to controllers list", jobGroup.ID));
				lock (this.lastPollTimestamps)
				{
					// A null timestamp records that the group has not been polled yet. Add throws
					// if the ID is already a key, and that surfaces as code 169.
					this.lastPollTimestamps.Add(jobGroup.ID, null);
				}
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Adding JobGroup: {0} to timestamp polling list", jobGroup.ID));

				return Response.Map(SubAgentServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_169", ex));
			}

		}
        
        // Creates and starts the controller for a job group taken from the queue
        void StartGroupOperationController(JobGroupRemote jobGroupRemote)
        {
            // Receives a JobGroupRemote as queued by StartGroupOperation.
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Dequeued controller JobGroupID: {0} matches the controller in the list", jobGroupRemote.JobGroup.ID));
            // The controller manager builds the controller from the job group and the address
            // recorded when it was queued.
            IGroupOperationController controller = this.providerFactory.OperationControllerManager.GetGroupOperationControllerInstance(this.logProvider, jobGroupRemote.JobGroup, jobGroupRemote.CallerAddress);

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Group operation controller instance has been set"));
            lock (this.controllers)
            {
                // Replaces the null placeholder; the indexer would also add the ID if it were
                // missing.
                this.controllers[jobGroupRemote.JobGroup.ID] = controller;
            }

            // Start runs outside the lock, so status or abort calls can find this controller
            // before Start returns.
            controller.Start();
            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Controller with JobGroupId: {0} has been started", jobGroupRemote.JobGroup.ID));
        }


		#endregion - Group Operations
        
        #region Abort operation
        public SubAgentServiceReturn AbortGroupOperation(String sessionToken, String jobGroupId)
		{
			try
			{
				//Verify session token is provided by server
				if (!this.VerifySessionToken(sessionToken))
				{
					return Response.Map(SubAgentServiceReturnResult.IncorrectSessionToken, new Exception("ALTERR_SUBAGENTSERVICE_087"));
				}
				// The lookup happens under the lock, but AbortAll below is called after it is
				// released.
				IGroupOperationController abortController;
				lock (this.controllers)
				{
					// A case-sensitive linear search gives null both for an unknown ID and for a
					// group still queued behind its null placeholder.
					abortController = this.controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
				}
				
				if (abortController == null)
				{
					// Both of those cases get the same code, 172.
					return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_172"));
				}
				// All operations of the group are aborted; a Success result means the abort was
				// requested on the controller.
				abortController.AbortAll();
				return Response.Map(SubAgentServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
				return Response.Map(SubAgentServiceReturnResult.Failure, new Exception("ALTERR_SUBAGENTSERVICE_171", ex));
			}
        }
        #endregion 
	}
}
