/*
 * Runs one backup, restore or VM deletion against an agent service from the command line, and
 * reports the outcome as console text and a process exit code. Main copies /Name=value arguments
 * into static fields, then calls SetupConnection to fill the shared ConnectionDetails and test the
 * agent. It then dispatches on the operation. The Start methods check the fields they need, build
 * a one-job JobGroup and submit it through ProxyHelper; for backup and restore they then poll
 * progress with fixed sleeps and print KEY=value result lines. Exceptions that reach Main's catch
 * print their message and end the process with exit code 1.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Branding;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Console.ConsoleManager
{
    using Console = System.Console;

    /// <summary>
    /// All state lives in static fields that Main's argument loop fills once and the Start methods
    /// then read, so those methods only make sense after parsing has finished.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Whitelist of accepted argument names. The match is exact and case-sensitive, so /hostid
        /// fails as Invalid Argument. A name listed here but missing from the switch in Main
        /// reaches the default case and throws the same error, so a new argument needs both an
        /// entry here and a case there.
        /// </summary>
        private static readonly string[] Arguments = new string[]
                {
                    "/AgentAddress", "/AgentPort", "/HostID", "/HostType", "/VmGuid", "/Operation", "/Offsite", "/ClusterID",
                    "/VmDbID", "/RestoreVersionTime", "/RestoreAsVmName", "/RestoreVmOriginalName", "/RestoreToLocation",
                    "/RestoreToDatastore", "/RestoreToHostAddress", "/RestoreToHostUsername", "/RestoreToHostPassword",
					"/RestoreToChildHostAddress", "/RestoreFromLocation", "/RestoreFromLocationVolumeSerialNumber", "/RestoreFromLocationDomain",
					"/RestoreFromLocationUsername", "/RestoreFromLocationPassword", "/RestoreDecryptionKey", "/RestoreOverwrite",
					"/RestoreDisableNicCard", "/RestoreSandboxType2", "/DeleteAuthToken", "/TreatmentType",
                    "/RunRetentionOlderThan"
                };

        /// <summary>
        /// Stays empty until /HostID is given. Backup and delete reject an empty value, but restore
        /// passes it through unchecked.
        /// </summary>
        private static string hostId = "";
        /// <summary>
        /// Used when /HostType is absent. For a restore it decides the target host's port list and
        /// whether a token is read from disk.
        /// </summary>
        private static HostType hostType = HostType.StandaloneHyperv;
        private static string clusterId = "";
        private static string agentAddress = "";
        private static string agentPort = "";
        private static string vmGuid = "";
        private static string vmDbId = "";
        /// <summary>
        /// Zero maps to Operation.None, which Main rejects, so /Operation is in effect required.
        /// </summary>
        private static Operation operation = 0;
        /// <summary>
        /// Nullable so that StartRestore can tell a missing /RestoreVersionTime from a parsed one.
        /// </summary>
        private static DateTime? restoreVersionTime = null;
        private static DateTime? runRetentionOlderThan = null;
        private static string restoreAsVmName = "";
        private static string restoreVmOriginalName = "";
        private static int treatmentType = -1;
        private static string restoreToDatastore = "";
        private static string restoreToHostAddress = "";
        private static string restoreToHostUsername = "";
        private static string restoreToHostPassword = "";
        private static string restoreToChildHostAddress = "";
        private static string restoreToLocation = "";
        private static string restoreFromLocation = "";
        private static string restoreFromLocationVolumeSerialNumber = "";
        private static string restoreFromLocationDomain = "";
        private static string restoreFromLocationUsername = "";
        private static string restoreFromLocationPassword = "";
        private static string restoreDecryptionKey = "";
        /// <summary>
        /// This flag and the boolean flags below it are set only when their argument parses as the
        /// integer 1.
        /// </summary>
        private static bool restoreOverwrite = false;
        private static bool restoreDisableNicCard = false;
        private static bool offsite = false;
        private static bool restoreSandboxType2 = false;
        /// <summary>
        /// Must equal a fixed literal in StartDeleteVm before any deletion is requested.
        /// </summary>
        private static string deleteAuthToken = "";

        /// <summary>
        /// Shared by every agent call. SetupConnection fills in the address, port and security
        /// mode, so it must run before any Start method opens its own connection.
        /// </summary>
        private static readonly AgentServiceConnectionDetails ConnectionDetails = new AgentServiceConnectionDetails();

        /// <summary>
        /// Values come straight from the integer after /Operation with no range check. An undefined
        /// number such as 2 becomes an unnamed Operation value and lands in Main's default dispatch
        /// branch.
        /// </summary>
        enum Operation
        {
            None = 0,
            Backup = 1,
            Restore = 3,
            ChangeTreatment = 6,
            RunRetention = 7,
            RunWanRetention = 8,
			DeleteVm = 9
        }

        /// <summary>
        /// Parses arguments, tests the connection, runs the chosen operation and maps the outcome
        /// to exit code 0 or 1. Every failure path ends in the catch, which prints the exception
        /// message.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                foreach (string arg in args)
                {
                    // An argument with no '=' is ignored rather than rejected, so a bare /Offsite
                    // has no effect.
                    if (!arg.Contains("="))
                    {
                        continue;
                    }
                    // The name is the text before the first '=', and the value is everything after
                    // it, so a value may itself contain '='. For /VmGuid=a=b the name is /VmGuid
                    // and the value is a=b.
                    string param = arg.Substring(0, arg.IndexOf("=", StringComparison.Ordinal));

                    if (!Arguments.Contains(param))
                    {
                        throw new Exception("Invalid Argument");
                    }

                    // A repeated argument overwrites the earlier value, so the last occurrence
                    // wins.
                    switch (param)
                    {
                        case "/HostID":
                            hostId = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/HostType":
                            // The integer is cast without validation. A non-numeric value makes
                            // int.Parse throw a FormatException, which the outer catch reports
                            // with exit code 1.
                            hostType = (HostType)int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1));
                            break;
                        case "/AgentAddress":
                            agentAddress = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/AgentPort":
                            agentPort = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/VmGuid":
                            vmGuid = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
						case "/VmDbID":
							vmDbId = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/ClusterID":
							clusterId = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
                        case "/Operation":
                            operation = (Operation)int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1));
                            break;
                        case "/Offsite":
                            // Only the value 1 turns the flag on. 0 or any other integer leaves it
                            // false, and a non-integer throws.
                            offsite = int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
                            break;
                        case "/RestoreVersionTime":
                            // ParseExact with a null provider uses the current culture and needs
                            // hyphens in the time part. This matches the VERSION line that
                            // StartBackup prints, so that output can be passed back here.
                            restoreVersionTime = DateTime.ParseExact(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null);
                            break;
                        case "/RestoreAsVmName":
                            restoreAsVmName = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
						case "/RestoreVmOriginalName":
							restoreVmOriginalName = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreToDatastore":
                            restoreToDatastore = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/RestoreToHostAddress":
                            restoreToHostAddress = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/RestoreToHostUsername":
                            restoreToHostUsername = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/RestoreToHostPassword":
                            restoreToHostPassword = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
						case "/RestoreToChildHostAddress":
							restoreToChildHostAddress = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreToLocation":
							restoreToLocation = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
                            break;
                        case "/RestoreFromLocation":
							restoreFromLocation = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreFromLocationDomain":
							restoreFromLocationDomain = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreFromLocationVolumeSerialNumber":
							restoreFromLocationVolumeSerialNumber = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreFromLocationUsername":
							restoreFromLocationUsername = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreFromLocationPassword":
							restoreFromLocationPassword = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreDecryptionKey":
							restoreDecryptionKey = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						case "/RestoreOverwrite":
							restoreOverwrite = int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
							break;
						case "/RestoreDisableNicCard":
							restoreDisableNicCard = int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
							break;
						case "/RestoreSandboxType2":
							restoreSandboxType2 = int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
							break;
						case "/TreatmentType":
                            treatmentType = int.Parse(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1));
                            break;
						case "/RunRetentionOlderThan":
							runRetentionOlderThan = DateTime.ParseExact(arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null);
							break;
						case "/DeleteAuthToken":
							deleteAuthToken = arg.Substring(arg.IndexOf("=", StringComparison.Ordinal) + 1);
							break;
						default:
                            throw new Exception("Invalid Argument");
                    }
                }

                // Checked after the loop, so argument order does not matter.
                if (operation == Operation.None)
                {
                    throw new Exception("No Operation Specified");
                }

                // The connection test runs before any operation, so an unreachable agent fails
                // early. Its result is printed even when it succeeds.
                AgentServiceReturn returnResult = SetupConnection();
                WriteReturnResult(returnResult);
                if (returnResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    throw new Exception("Cannot connect to Agent");
                }

                // Only Backup, Restore and DeleteVm have handlers. Any other value gets a
                // ConnectionError result carrying an Invalid Parameter item, which leads to exit
                // code 1.
                switch (operation)
                {
                    case Operation.Backup:
                        returnResult = StartBackup();
                        break;
                    case Operation.Restore:
                        returnResult = StartRestore();
                        break;
                    case Operation.DeleteVm:
                        returnResult = StartDeleteVm();
                        break;
                    default:
                        var errorMessage = new ErrorMessage();
                        errorMessage.AddTopLevelItem("Invalid Parameter", ErrorMessageOperationType.SingleJob, null);
                        returnResult = new AgentServiceReturn(AgentServiceReturnResult.ConnectionError, errorMessage);
                        break;
                }

                // Printed before the check so the operator sees the result codes even when the run
                // fails.
                WriteReturnResult(returnResult);
                if (returnResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    throw new Exception("Cannot perform operation");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Environment.Exit ends the process here, so the Exit(0) below runs only when no
                // exception reached this catch.
                Environment.Exit(1);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Prints the result's enum name and one line per error item, framed by separator lines so
        /// that consecutive results stay apart in the output.
        /// </summary>
        static void WriteReturnResult(AgentServiceReturn res)
        {
            Console.WriteLine("------------------------------------------------------------");

            Console.WriteLine(res.ReturnResult.ToString());

            // ReturnMessage can be null, so the items are only walked when a message is present.
            if (res.ReturnMessage != null)
            {
                foreach (ErrorMessageItem item in res.ReturnMessage.Items)
                {
                    Console.WriteLine($"{item.ErrorCode} {item.ErrorParameters}");
                }
            }

            Console.WriteLine("------------------------------------------------------------");
        }

        private static AgentServiceReturn SetupConnection()
        {
            Console.WriteLine("Connecting to Agent...");
            // Empty arguments keep whatever defaults AgentServiceConnectionDetails was created
            // with.
            if (!string.IsNullOrEmpty(agentAddress))
            {
                ConnectionDetails.ServerAddress = agentAddress;
            }
            if (!string.IsNullOrEmpty(agentPort))
            {
                ConnectionDetails.ServerPort = agentPort;
            }

            ConnectionDetails.UseIntegratedWindowsSecurity = true;
            var res = new AgentServiceReturn();
            try
            {
                // TestConnection runs inside the callback, and its result leaves the callback only
                // through the captured res variable.
                new ProxyHelper<IAgentService>().OpenConnection(ConnectionDetails, serviceProxy => res = serviceProxy.TestConnection(), null, AgentServiceClientManager.AgentServiceTimeoutType.Default);
            }
            catch (Exception)
            {
                // Any exception while connecting becomes a ConnectionError with an empty message,
                // so Main reports Cannot connect to Agent instead of the raw exception.
                res = new AgentServiceReturn(AgentServiceReturnResult.ConnectionError, new ErrorMessage());
            }

            return res;
        }

        /// <summary>
        /// Queues a manual backup, or with /Offsite=1 an offsite copy, for one VM, waits for it to
        /// finish and prints RESULT and VERSION lines.
        /// </summary>
        private static AgentServiceReturn StartBackup()
        {
            Console.WriteLine("Start Backup");

			// These checks throw straight to Main's catch before any connection for the job is
			// opened.
			if (string.IsNullOrEmpty(hostId))
			{
				throw new Exception("Invalid Host Id");
			}
			if (string.IsNullOrEmpty(clusterId))
			{
				throw new Exception("Invalid Cluster Id");
			}
			if (string.IsNullOrEmpty(vmDbId))
			{
				throw new Exception("Invalid Vm DB Id");
			}
			if (string.IsNullOrEmpty(vmGuid))
			{
				throw new Exception("Invalid Vm Guid");
			}

			// The job id is generated locally so the same id can later be used to poll progress
			// and fetch the archived result.
			var jobId = Guid.NewGuid().ToString();

			// Offsite switches both the operation type and the parameter class below, so the two
			// choices must stay in step.
			var jobType = new JobType
			{
				OperationType = offsite ? JobOperationType.Copy : JobOperationType.Backup,
				SubOperationType = JobSubOperationType.None
			};

			BaseOperationParameters operationParameters = null;
			if (offsite)
			{
				operationParameters = new OffsiteCopyParameters();
			}
			else
			{
				operationParameters = new BackupParameters();
			}

			// Each run submits a group of exactly one job. The tool is not told the VM's name, so
			// it sends a fixed label instead.
			var jobGroup = new JobGroup{ ID = Guid.NewGuid().ToString() };
			jobGroup.JobList.Add(new Job
			{
				ID = jobId,
				HostId = hostId,
				ClusterId = clusterId,
				VirtualMachineSystemId = vmGuid,
				VirtualMachineDbId = vmDbId,
				VmName = "[Unknown Name]",
				JobType = jobType,
				HostType = hostType,
				JobPriority = 0,
				TriggerType = TriggerType.Manually,
				ScheduledTime = null,
				OperationTime = DateTime.Now,
				OperationParameters = operationParameters
			});

			var res = new AgentServiceReturn();
			// Everything from submission to result printing runs on one connection. Outcomes leave
			// the callback only through res or an exception.
			new ProxyHelper<IAgentService>().OpenConnection(ConnectionDetails, serviceProxy =>
			{
				Console.WriteLine("Backup Request being sent...");
				var progressContainer = new ProgressContainer{Job = null, Progress = null, Status = OperationControllerStatus.Unknown};

				bool autoExecute;
				// If queuing fails, the callback returns early and res keeps the agent's failure,
				// which StartBackup returns to Main.
				res = serviceProxy.AddJobGroup("", jobGroup, out autoExecute, false);
				if (res.ReturnResult != AgentServiceReturnResult.Success)
				{
					return;
				}

				// A 10-second pause before the first poll.
				Thread.Sleep(10000);

				Console.WriteLine("");
				int nullProgressContainerCount = 0;
				// res is replaced with a fresh result so the loop condition reflects polling
				// results only. The loop runs at all only if a fresh AgentServiceReturn reports
				// Success.
				res = new AgentServiceReturn();
				// The loop ends on Complete, on a non-Success poll, or at the null-progress limit.
				// A failed poll does not stop the code below, because GetJobResult overwrites res.
				while (res.ReturnResult == AgentServiceReturnResult.Success &&
                       progressContainer.Status != OperationControllerStatus.Complete)
                {
                    Thread.Sleep(1000);
					res = serviceProxy.GetProgressForJob("", jobId, ref progressContainer);
					// A null container counts as a miss. Misses one to five each wait 60 seconds,
					// and the sixth in a row breaks out, since the count is checked before it is
					// incremented. The Starting status set below keeps the loop condition from
					// dereferencing null.
					if (progressContainer == null)
					{
						if (nullProgressContainerCount > 4)
						{
							//can't get progress for a long time so let's assume the job already completed
							break;
						}
						nullProgressContainerCount++;

						//not sure why this was happening, maybe right after the job batch initialization gets the progress object before it actually created it, anyway, let's wait until it creates the object
						Thread.Sleep(60000);
						progressContainer = new ProgressContainer{ Status = OperationControllerStatus.Starting };
						continue;
					}

					// Any real progress resets the miss count, so only consecutive misses reach
					// the limit.
					nullProgressContainerCount = 0;

                    // Of these tests, only Success and Complete decide the outcome, since a
                    // Complete status already excludes Unknown and Starting.
                    if (res.ReturnResult == AgentServiceReturnResult.Success &&
                        progressContainer.Status != OperationControllerStatus.Unknown &&
                        progressContainer.Status != OperationControllerStatus.Starting &&
                        progressContainer.Status == OperationControllerStatus.Complete)
                    {
                        break;
                    }
				}
				
				// This pause runs however the loop ended, including after the miss limit, before
				// the archived result is requested.
				Thread.Sleep(30000);

				ArchivedJob archJob = null;
				res = serviceProxy.GetJobResult("", jobId, ref archJob);
				if (res.ReturnResult != AgentServiceReturnResult.Success)
				{
					return;
				}

				// A Success return with no archived job is treated as fatal, and the exception is
				// thrown inside the callback.
				if (archJob == null)
				{
					throw new Exception("Cannot load Job Result.");
				}

				// Only a job that completed successfully gets the extra two-minute wait before its
				// result is printed.
				if (archJob.OperationResult.JobResult == BaseResult.JobCompletedSuccessfully)
				{
					Thread.Sleep(120000); //wait for fp to calm down
				}

				Console.WriteLine("");
				Console.WriteLine("RESULT=" + archJob.OperationResult.JobResult);

				// VERSION is printed only when the job has a start time. It uses the job's
				// OperationTime in the same hyphenated format that /RestoreVersionTime expects.
				if (archJob.OperationResult.TimeStarted != null)
				{
					Console.WriteLine("VERSION=" + archJob.OperationTime.ToString("yyyy-MM-dd HH-mm-ss"));
				}
			}, null, AgentServiceClientManager.AgentServiceTimeoutType.Default);

			// On success a fresh result is returned instead of res, so any message items from the
			// last agent call are dropped.
			if (res.ReturnResult != AgentServiceReturnResult.Success)
			{
				return res;
			}

			return new AgentServiceReturn();
		}

        /// <summary>
        /// Builds and submits one restore job from the restore arguments, choosing offsite, network
        /// or local source handling, then waits and prints RESTORE_RESULT and RESTORE_VERSION.
        /// </summary>
        private static AgentServiceReturn StartRestore()
        {
            Console.WriteLine("Start Restore");

			// Host id, VM guid and VM db id are not required here. Empty values go into the job as
			// they are.
			if (string.IsNullOrEmpty(clusterId))
            {
                throw new Exception("Invalid Cluster Id");
            }

            if (string.IsNullOrEmpty(restoreFromLocation))
            {
                throw new Exception("Invalid restoreFromLocation");
            }

            if (string.IsNullOrEmpty(restoreToHostAddress))
            {
                throw new Exception("Invalid restoreToHostAddress");
            }

            if (string.IsNullOrEmpty(restoreAsVmName))
            {
                throw new Exception("Invalid restoreAsVmName");
            }

            if (restoreVersionTime == null)
            {
                throw new Exception("Invalid restoreVersionTime");
            }

            var jobId = Guid.NewGuid().ToString();

            // The source kind is chosen from /Offsite first and then from the shape of the path.
            BackupLocation restoreFrom = null;

            if (offsite)
            {
                // Every occurrence of SERVER:\\ is removed from the value, so SERVER:\\backup01
                // becomes backup01.
                restoreFrom = new ServerBackupLocation
                {
                    ServerAddress = restoreFromLocation.Replace("SERVER:\\\\", ""),
                    Credential =
                        new UserAccountCredential("", restoreFromLocationUsername, restoreFromLocationPassword)
                };
            }
            else
            {
                // A leading backslash marks a UNC share, which gets a domain-qualified credential.
                // Any other value is read as a local drive path.
                if (restoreFromLocation.StartsWith("\\"))
                {
                    restoreFrom = new NetworkBackupLocation
                    {
                        UncPath = restoreFromLocation,
                        Credential =
                            new NetworkCredential("", restoreFromLocationUsername, restoreFromLocationPassword,
                                restoreFromLocationDomain)
                    };
                }
                else
                {
                    // The path is split by position. For D:\Backups\Vm the device is D: and the
                    // directory is Backups\Vm, skipping the separator at index 2. Two characters
                    // or fewer give an empty device, and three or fewer give an empty directory.
                    restoreFrom = new LocalBackupLocation
                    {
                        DeviceId = restoreFromLocation.Length > 2 ? restoreFromLocation.Substring(0, 2) : "",
                        VolumeSerialNumber = restoreFromLocationVolumeSerialNumber,
                        Directory = restoreFromLocation.Length > 3
                            ? restoreFromLocation.Substring(3, restoreFromLocation.Length - 3)
                            : ""
                    };
                }
            }

            // Offsite restores use WanRestore. /RestoreSandboxType2=1 adds the sandbox
            // sub-operation, which also switches on checksum verification in the parameters.
            var jobType = new JobType
            {
                OperationType = offsite ? JobOperationType.WanRestore : JobOperationType.Restore,
                SubOperationType = restoreSandboxType2 ? JobSubOperationType.SandboxRestore : JobSubOperationType.None
            };

            BaseOperationParameters operationParameters = null;

            // The offsite and local branches fill identical fields and differ only in the
            // parameter class, so a field added to one is missing from the other unless it is
            // added in both.
            if (offsite)
            {
                // Standalone Hyper-V hosts get the single port 35108 and a token read from disk.
                // Other host types get ports 443, 7444 and 902 and no token. HostName falls back
                // to the restore host address when no child host address is given.
                operationParameters = new OffsiteRestoreParameters
                {
                    RestoreToHost = new Host
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostType = hostType,
                        HostAddress = restoreToHostAddress,
                        HostPorts = hostType == HostType.StandaloneHyperv
                            ? new System.Collections.Generic.List<int> {35108}
                            : new System.Collections.Generic.List<int> {443, 7444, 902},
                        HostName =
                            string.IsNullOrEmpty(restoreToChildHostAddress)
                                ? restoreToHostAddress
                                : restoreToChildHostAddress,
                        Credentials =
                            new UserAccountCredential("", restoreToHostUsername, restoreToHostPassword),
                        AuthenticationToken = hostType == HostType.StandaloneHyperv ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = restoreFrom,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = string.IsNullOrEmpty(restoreDecryptionKey),
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
					SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandboxRestore,
					RestoreWithChecksumVerifications = jobType.SubOperationType == JobSubOperationType.SandboxRestore,
				};
            }
            else
            {
                // Without /RestoreToLocation, both restore paths default to C:\LannotoRestored. An
                // empty key sets LoadDecryptionKeyFromConfig to true, and an empty datastore is
                // sent as null.
                operationParameters = new RestoreParameters
                {
                    RestoreToHost = new Host
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostType = hostType,
                        HostAddress = restoreToHostAddress,
                        HostPorts = hostType == HostType.StandaloneHyperv
                            ? new System.Collections.Generic.List<int> {35108}
                            : new System.Collections.Generic.List<int> {443, 7444, 902},
                        HostName =
                            string.IsNullOrEmpty(restoreToChildHostAddress)
                                ? restoreToHostAddress
                                : restoreToChildHostAddress,
                        Credentials = new UserAccountCredential("", restoreToHostUsername, restoreToHostPassword),
                        AuthenticationToken = hostType == HostType.StandaloneHyperv ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = restoreFrom,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = string.IsNullOrEmpty(restoreDecryptionKey),
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
					SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandboxRestore,
					RestoreWithChecksumVerifications = jobType.SubOperationType == JobSubOperationType.SandboxRestore,
				};
            }

            // The job's VM name is the requested new name, unlike backup, which sends a fixed
            // label.
            var jobGroup = new JobGroup {ID = Guid.NewGuid().ToString()};
            jobGroup.JobList.Add(new Job
            {
                ID = jobId,
                HostId = hostId,
                ClusterId = clusterId,
                VirtualMachineSystemId = vmGuid,
                VirtualMachineDbId = vmDbId,
                VmName = restoreAsVmName,
                JobType = jobType,
                HostType = hostType,
                JobPriority = 0,
                TriggerType = TriggerType.Manually,
                ScheduledTime = null,
                OperationTime = DateTime.Now,
                OperationParameters = operationParameters
            });

            var res = new AgentServiceReturn();
            new ProxyHelper<IAgentService>().OpenConnection(ConnectionDetails, serviceProxy =>
            {
                Console.WriteLine("Restore Request being sent...");
                var progressContainer = new ProgressContainer {Job = null, Progress = null, Status = OperationControllerStatus.Unknown};

                bool autoExecute;
                // Submission and polling mirror StartBackup, with the differences noted below.
                res = serviceProxy.AddJobGroup("", jobGroup, out autoExecute, false);
                if (res.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return;
                }

                Thread.Sleep(10000);

                Console.WriteLine("");
                int nullProgressContainerCount = 0;
                res = new AgentServiceReturn();
                while (res.ReturnResult == AgentServiceReturnResult.Success &&
                       progressContainer.Status != OperationControllerStatus.Complete)
                {
                    Thread.Sleep(1000);
                    res = serviceProxy.GetProgressForJob("", jobId, ref progressContainer);
					// Unlike in StartBackup, the miss counter is never reset after real progress,
					// so six misses anywhere in the poll end it, not only six in a row.
					if (progressContainer == null)
					{
						if (nullProgressContainerCount > 4)
						{
							//can't get progress for a long time so let's assume the job already completed
							break;
						}
						nullProgressContainerCount++;

						//not sure why this was happening, maybe right after the job batch initialization gets the progress object before it actually created it, anyway, let's wait until it creates the object
						Thread.Sleep(60000);
						progressContainer = new ProgressContainer { Status = OperationControllerStatus.Starting };
						continue;
					}

					if (res.ReturnResult == AgentServiceReturnResult.Success &&
                        progressContainer.Status != OperationControllerStatus.Unknown &&
                        progressContainer.Status != OperationControllerStatus.Starting &&
                        progressContainer.Status == OperationControllerStatus.Complete)
                    {
                        break;
                    }
                }
                
                // Only a 5-second pause here, and there is no extra wait after a successful job.
                Thread.Sleep(5000);

                ArchivedJob archJob = null;
                res = serviceProxy.GetJobResult("", jobId, ref archJob);
                if (res.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return;
                }

                if (archJob == null)
                {
                    throw new Exception("Cannot load Job Result.");
                }

                Console.WriteLine("RESTORE_RESULT=" + archJob.OperationResult.JobResult);

                // RESTORE_VERSION echoes the requested version with colons and the invariant
                // culture, a different format from the hyphenated one accepted as input.
                Console.WriteLine(
                    "RESTORE_VERSION=" +
                    restoreVersionTime.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default);

            if (res.ReturnResult != AgentServiceReturnResult.Success)
            {
                return res;
            }

            return new AgentServiceReturn();
        }

		/// <summary>
		/// Deletes one VM on a configured host. Unlike the other operations, failures are signalled
		/// only by exceptions, and the returned result is always a fresh one.
		/// </summary>
		private static AgentServiceReturn StartDeleteVm()
		{
			Console.WriteLine("Start Delete VM");

			if (string.IsNullOrEmpty(hostId))
			{
				throw new Exception("Invalid Host Id");
			}
			if (string.IsNullOrEmpty(vmGuid))
			{
				throw new Exception("Invalid Vm Guid");
			}
			// The token must equal the fixed literal exactly. Otherwise no host lookup or deletion
			// request is made.
			if (deleteAuthToken != "DELETE_AUTH_TOKEN_PLACEHOLDER")
			{
				throw new Exception("Invalid Delete Auth token");
			}

			var res = new AgentServiceReturn();
			new ProxyHelper<IAgentService>().OpenConnection(ConnectionDetails, serviceProxy =>
			{
				Host host = null;
				// The host is loaded by id from the agent's configuration, so the delete call gets
				// the stored host record rather than one built from arguments.
				res = serviceProxy.ConfigGetHost("", hostId, false, ref host);
				if (res.ReturnResult != AgentServiceReturnResult.Success || host == null)
				{
					throw new Exception("Cannot load Host config data.");
				}

				Console.WriteLine("Deleting VM...");
				// The VM guid is sent as both system id and name, since the tool is not given the
				// VM's name.
				res = serviceProxy.DeleteVirtualMachine("", host, new VirtualMachine { VirtualMachineSystemId = vmGuid, VirtualMachineName = vmGuid });
				if (res.ReturnResult != AgentServiceReturnResult.Success)
				{
					throw new Exception("Cannot Delete VM.");
				}
				Console.WriteLine("VM Deleted");

			}, null, AgentServiceClientManager.AgentServiceTimeoutType.Default);

			return new AgentServiceReturn();
		}

		/// <summary>
		/// Reads an authentication token from the session token path. It is called while the
		/// restore Host object is built, before the job is submitted, and only for Standalone
		/// Hyper-V targets.
		/// </summary>
		private static string GetTokenFromDisk()
		{
			Console.WriteLine("Retrieving Token from Disk");

			var pathProvider = new ProfileFolderProvider(new ProductBrandManager(""));
			// The path is printed before reading, so a failed read can be traced to the location
			// that was tried.
			Console.WriteLine("Path where to find token: " + pathProvider.SessionTokenPath);

			var provider = new WindowsConnectionProvider(pathProvider, string.Empty, new BlankLogProvider());

			var token = provider.GetAuthenticationTokenFromDisk();

			Console.WriteLine("Token retrieved from Disk");

			return token;
		}
	}
}
