/*
 * Command-line test driver that reads "/Name=value" arguments into static fields, checks that an
 * agent service answers, then sends it one backup, restore or VM-delete request and reports the
 * outcome on standard output with exit code 0 or 1. Main parses every argument before doing
 * anything else, so each Start method reads static fields that are already set. SetupConnection
 * must run first because it fills the shared ConnectionDetails that every later proxy connection
 * reuses. Backup and restore each build a Job, submit it with AddJob, poll GetActivityForJob until
 * the job reports Completed or the agent keeps returning no activity, then fetch the archived
 * result and print key=value lines. Any failure becomes an exception caught in Main, which prints
 * the message and exits with 1.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Connection;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.DataManagement;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Events;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Networking;
using Lannoto.Contracts.Data.Reporting;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.StorageManagement;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.PathBuilders;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Cloud.Commands;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services.Payloads;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Reporting;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Connection.Management;
using Lannoto.Contracts.Data.Interfaces;
using Lannoto.Contracts.Interfaces.Cloud.Commands;
using Lannoto.Contracts.Interfaces.Cloud.Content;
using Lannoto.Contracts.Interfaces.Cloud.Content.Files;
using Lannoto.Contracts.Interfaces.Cloud.Maintenance;
using Lannoto.Contracts.Interfaces.Customer;
using Lannoto.Contracts.Interfaces.Logging.Content;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Network;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Updates;
using Lannoto.Contracts.Interfaces.Wan;
using System.Threading;
using System.Globalization;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Enums;
using Lannoto.Contracts.Data.Type;
using IVssProvider = Lannoto.Contracts.Interfaces.BackupData.IVssProvider;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using System.IO;
using System.Net.NetworkInformation;

namespace Lannoto.Apps.QA.Console
{
    using Console = System.Console;

    /// <summary>
    /// Holds all settings in static fields, so the helper methods share them without taking
    /// parameters.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Operation codes read from /Operation as plain integers, which is why the values are
        /// explicit and have gaps. Main handles only Backup, Restore and DeleteVm. Every other
        /// value, including an integer with no named member such as 2, reaches the default branch
        /// of the dispatch switch and gets a GenericError result.
        /// </summary>
        enum Operation
        {
            /// <summary>
            /// Default value. Main rejects it after parsing, so /Operation is effectively required.
            /// </summary>
            None = 0,
            Backup = 1,
            Restore = 3,
            ChangeTreatment = 6,
            RunRetention = 7,
            RunWanRetention = 8,
            DeleteVm = 9
        }

        /// <summary>
        /// Whitelist of accepted argument names, matched exactly and case-sensitively against the
        /// text before the first '='. A listed name that has no case in the switch in Main, such as
        /// /RealmId, reaches that switch's default branch and also throws.
        /// </summary>
        static readonly string[] Arguments = { "/AgentAddress", "/AgentPort", "/HostID", "/HostType", "/VmGuid", "/Operation", "/Offsite",
            "/ClusterID", "/VmDbID", "/RestoreVersionTime", "/RestoreAsVmName", "/RestoreVmOriginalName", "/RestoreToLocation",
            "/RestoreToDatastore", "/RestoreToHostId", "/RestoreToHostManagedByBackupAgentId", "/RestoreToHostAddress",
            "/RestoreToHostUsername", "/RestoreToHostPassword", "/RestoreToChildHostAddress", "/RestoreFromLocation", "/RestoreFromLocationId",
            "/RestoreFromLocationVolumeSerialNumber", "/RestoreFromLocationDomain", "/RestoreFromLocationUsername", "/RestoreFromLocationPassword",
            "/RestoreFromLocationType", "/RestoreDecryptionKey", "/RestoreOverwrite", "/RestoreDisableNicCard", "/RestoreSandboxType2",
            "/BackupVersionFormat", "/RealmId", "/CustomerId", "/RootFolderName", "/RealmFolderPath", "/DedupServiceId", "/CompressionAlgorithm",
            "/EncryptionAlgorithm", "/KeyCheckValue", "/EncodedPartition", "/DeleteAuthToken", "/TreatmentType", "/RunRetentionOlderThan"};
        /// <summary>
        /// Required by backup and delete. Restore copies it into the Job but does not check it.
        /// </summary>
        private static string hostId = "";
        /// <summary>
        /// Defaults to HyperV when /HostType is absent. For restores it picks the host port list
        /// and decides whether an authentication token is read from disk.
        /// </summary>
        private static HostType hostType = HostType.HyperV;
        private static string clusterId = "";
        private static string agentAddress = "";
        private static string agentPort = "";
        private static string vmGuid = "";
        private static string vmDbId = "";
        private static Operation operation = Operation.None;
        /// <summary>
        /// Nullable so that StartRestore can tell a missing /RestoreVersionTime from a real value.
        /// </summary>
        private static DateTime? restoreVersionTime = null;
        private static DateTime? runRetentionOlderThan = null;
        private static string restoreAsVmName = "";
        private static string restoreVmOriginalName = "";
        /// <summary>
        /// -1 means /TreatmentType was not given. It is only compared with EncryptRemovable when
        /// deciding whether the restore loads its decryption key from config.
        /// </summary>
        private static int treatmentType = -1;
        private static string restoreToDatastore = "";
        private static string restoreToHostId = "";
        private static string restoreToHostManagedByBackupAgentId = "";
        private static string restoreToHostAddress = "";
        private static string restoreToHostUsername = "";
        private static string restoreToHostPassword = "";
        private static string restoreToChildHostAddress = "";
        /// <summary>
        /// When empty, restores fall back to a fixed default folder on drive C for both the VHD
        /// path and the main path.
        /// </summary>
        private static string restoreToLocation = "";
        /// <summary>
        /// For a non-offsite restore the form of this value picks the location type. A leading
        /// backslash means a network UNC path; anything else is read as a drive path such as
        /// "D:\Backups". For an offsite server location a "SERVER:\\" prefix is removed.
        /// </summary>
        private static string restoreFromLocation = "";
        /// <summary>
        /// When set, StartRestore loads the backup location from the agent's configuration and only
        /// adjusts it, instead of building a new one from the other RestoreFromLocation fields.
        /// </summary>
        private static string restoreFromLocationId = "";
        private static string restoreFromLocationVolumeSerialNumber = "";
        private static string restoreFromLocationDomain = "";
        private static string restoreFromLocationUsername = "";
        private static string restoreFromLocationPassword = "";
        private static string restoreDecryptionKey = "";
        private static string realmFolderPath = "";
        private static string dedupServiceId = "";
        /// <summary>
        /// Has no initializer, so it keeps the enum's default value unless /RestoreFromLocationType
        /// is given. Only a comparison with Cloud is ever made on it.
        /// </summary>
        private static LocationType restoreFromLocationType;
        /// <summary>
        /// Used together with the encryption algorithm, dedup service id, encoded partition and key
        /// check value only in the RealmSelector of an offsite cloud restore.
        /// </summary>
        private static CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.None;
        private static EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.Aes256GcmIv128;
        private static string encodedPartition = null;
        private static long keyCheckValue;
        private static bool restoreOverwrite = false;
        private static bool restoreDisableNicCard = false;
        private static bool offsite = false;
        private static bool restoreSandboxType2 = false;
        private static string deleteAuthToken = "";
        /// <summary>
        /// When set to VbkVib, offsite server locations get fixed control and data ports.
        /// </summary>
        private static BackupVersionFormat backupVersionFormat;
        private static string customerId;
        /// <summary>
        /// Filled once by SetupConnection with address, port and security settings, then reused by
        /// every OpenConnection call in this class.
        /// </summary>
        private static readonly AgentConnectionDetails ConnectionDetails = new AgentConnectionDetails();
        /// <summary>
        /// Logger handed to every proxy helper and provider created here.
        /// </summary>
        private static readonly BlankLogProvider BlankLogger = new BlankLogProvider();
        

        /// <summary>
        /// Flow: parse the arguments, require an operation, test the connection, dispatch, and
        /// print each result. Exit code 0 means the chosen operation reported success. Any
        /// exception, from parsing through the operation itself, gives exit code 1.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Arguments that contain no '=' are skipped without error.
                foreach (var argument in args)
                {
                    if (argument.Contains("="))
                    {
                        // The name is the text before the first '='. Each case below takes
                        // everything after it, so a value may itself contain '='. For example
                        // "/RestoreToHostPassword=a=b" stores "a=b".
                        var arg = argument.Substring(0, argument.IndexOf("=", StringComparison.Ordinal));
                        if (!Arguments.Contains(arg))
                        {
                            // Rejects unknown names at once, so a mistyped argument stops the run
                            // before any connection is made.
                            throw  new Exception("Invalid Argument " + arg);
                        }

                        switch (arg)
                        {
                            case "/HostID":
                                hostId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/HostType":
                                // int.Parse throws on non-numeric text and is caught in Main. The
                                // cast to the enum accepts any integer without a range check.
                                hostType = (HostType)int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/AgentAddress":
                                agentAddress = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/AgentPort":
                                agentPort = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/VmGuid":
                                vmGuid = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/VmDbID":
                                vmDbId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/ClusterID":
                                clusterId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/Operation":
                                operation =
                                    (Operation)
                                    int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/Offsite":
                                // Only the exact integer 1 turns the flag on. Any other integer
                                // leaves it off, and non-numeric text throws.
                                offsite =
                                    int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
                                break;
                            case "/RestoreVersionTime":
                                // ParseExact with a null provider uses the current culture. The
                                // pattern needs dashes between the time parts, such as "13-45-00",
                                // and any other layout throws.
                                restoreVersionTime = DateTime.ParseExact(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null);
                                break;
                            case "/RestoreAsVmName":
                                restoreAsVmName = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreVmOriginalName":
                                restoreVmOriginalName = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToDatastore":
                                restoreToDatastore = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToHostId":
                                restoreToHostId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToHostManagedByBackupAgentId":
                                restoreToHostManagedByBackupAgentId =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToHostAddress":
                                restoreToHostAddress = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToHostUsername":
                                restoreToHostUsername =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToHostPassword":
                                restoreToHostPassword =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToChildHostAddress":
                                restoreToChildHostAddress = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreToLocation":
                                restoreToLocation = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocation":
                                restoreFromLocation =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationId":
                                restoreFromLocationId =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationDomain":
                                restoreFromLocationDomain =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationVolumeSerialNumber":
                                restoreFromLocationVolumeSerialNumber =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationUsername":
                                restoreFromLocationUsername =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationPassword":
                                restoreFromLocationPassword =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreFromLocationType":
                                restoreFromLocationType =
                                    (LocationType) int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreDecryptionKey":
                                restoreDecryptionKey =
                                    argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/RestoreOverwrite":
                                // Same 1-means-true rule as /Offsite.
                                restoreOverwrite =
                                    int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
                                break;
                            case "/RestoreDisableNicCard":
                                restoreDisableNicCard =
                                    int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
                                break;
                            case "/RestoreSandboxType2":
                                restoreSandboxType2 =
                                    int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1)) == 1;
                                break;
                            case "/BackupVersionFormat":
                                backupVersionFormat =
                                    (BackupVersionFormat) int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RealmFolderPath":
                                realmFolderPath = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/DedupServiceId":
                                dedupServiceId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/CompressionAlgorithm":
                                // The integer is narrowed to ushort before the cast to the enum,
                                // as is done for /EncryptionAlgorithm below.
                                compressionAlgorithm = (CompressionAlgorithm)(ushort)int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/EncryptionAlgorithm":
                                encryptionAlgorithm = (EncryptionAlgorithm)(ushort)int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/KeyCheckValue":
                                // Convert.ToInt64 parses with the current culture and throws on
                                // non-numeric text or on values outside the long range.
                                keyCheckValue = Convert.ToInt64(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/EncodedPartition":
                                encodedPartition = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/CustomerId":
                                customerId = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            case "/TreatmentType":
                                treatmentType = int.Parse(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RunRetentionOlderThan":
                                // Uses the same dash-separated time pattern as
                                // /RestoreVersionTime.
                                runRetentionOlderThan = DateTime.ParseExact(argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null);;
                                break;
                            case "/DeleteAuthToken":
                                deleteAuthToken = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                                break;
                            default:
                                throw new Exception("Invalid Argument");
                        }
                    }
                }

                // Checked after the loop, so the arguments can come in any order.
                if (operation == Operation.None)
                {
                    throw new Exception("No Operation Specified");
                }

                // SetupConnection does not throw. It turns connection failures into a GenericError
                // result, which is printed before the check below stops the run.
                var connectionRes = SetupConnection();
                WriteReturnResult(connectionRes);

                if (connectionRes.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new Exception("Cannot connect to Agent");
                }

                ServiceReturn returnResult;
                // Each Start method throws on missing or invalid parameters. A failed
                // ServiceReturn is printed and then turned into an exception below.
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
                        // Handles the Operation values that have no dispatch case, such as
                        // ChangeTreatment or the retention operations.
                        var msg = new ErrorMessage();
                        msg.AddTopLevelItem("Invalid Parameter", ErrorMessageOperationType.Unknown);
                        returnResult = new ServiceReturn(ServiceReturnResult.GenericError, msg);
                        break;
                }

                // Printed before the success check, so the operator sees the error codes even when
                // the run fails.
                WriteReturnResult(returnResult);
                if (returnResult.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new Exception("Cannot perform operation");
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is printed, with no stack trace. Exit code 1 is the
                // signal a calling script sees.
                Console.WriteLine(ex.Message);
                Environment.Exit(1);
            }
            
            // Reached only when the try block completes, because Exit(1) in the catch ends the
            // process first.
            Environment.Exit(0);
        }

        /// <summary>
        /// Prints the result enum and one line per error item, with code and parameters, between
        /// two separator lines. A null ReturnMessage prints just the result.
        /// </summary>
        private static void WriteReturnResult(ServiceReturn res)
        {
            Console.WriteLine("------------------------------------------------------------");
            Console.WriteLine(res.ReturnResult);
            if (res.ReturnMessage != null)
            {
                foreach (var item in res.ReturnMessage.Items)
                {
                    Console.WriteLine(item.ErrorCode + " " + item.ErrorParameters);
                }
            }

            Console.WriteLine("------------------------------------------------------------");
        }

        /// <summary>
        /// Applies the address and port only when they were supplied, so empty arguments keep
        /// whatever defaults AgentConnectionDetails already holds. Integrated Windows security is
        /// always turned on.
        /// </summary>
        private static ServiceReturn SetupConnection()
        {
            Console.WriteLine("Connecting to Agent...");
            if (!string.IsNullOrEmpty(agentAddress))
            {
                ConnectionDetails.ServerAddress = agentAddress;
            }

            if (!string.IsNullOrEmpty(agentPort))
            {
                ConnectionDetails.ServerPort = agentPort;
            }

            ConnectionDetails.UseIntegratedWindowsSecurity = true;

            // The code treats a default-constructed ServiceReturn as success. It is replaced by
            // the TestConnection result when the callback runs.
            var res = new ServiceReturn();
            try
            {
                var helper = new AgentProxyHelper<IAgentService>(logProvider: BlankLogger);
                // TestConnection runs inside the callback, so its result reaches this method
                // through the captured res variable.
                helper.OpenConnection(ConnectionDetails,
                    (serviceProxy) => { res = serviceProxy.TestConnection(); });
            }
            catch (Exception)
            {
                // Any exception, such as an unreachable agent, becomes a GenericError with an
                // empty message instead of propagating.
                res = new ServiceReturn(ServiceReturnResult.GenericError, new ErrorMessage());
            }

            return res;
        }

        /// <summary>
        /// Submits a manual backup or, with /Offsite=1, an offsite copy job for one VM. It then
        /// blocks while polling until the job finishes and prints RESULT= and, when the job
        /// started, VERSION=.
        /// </summary>
        private static ServiceReturn StartBackup()
        {
            Console.WriteLine("Start Backup");

            // All four identifiers are checked before the agent is contacted, so a missing one
            // fails fast with a specific message.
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

            // A fresh GUID identifies the job. The same id is used later for polling and for
            // fetching the archived result.
            string jobId = Guid.NewGuid().ToString();

            JobType jobType = new JobType()
            {
                OperationType = offsite ? JobOperationType.OffsiteCopy : JobOperationType.Backup,
                SubOperationType = JobSubOperationType.None,
            };

            BaseOperationParameters operationParameters = null;

            if (offsite)
            {
                operationParameters = new OffsiteCopyParameters();
            }
            else
            {
                // Offsite selects OffsiteCopyParameters here. Otherwise a plain BackupParameters
                // is used.
                operationParameters = new BackupParameters();
            }

            // VmName gets a fixed placeholder because no VM name is taken from the arguments.
            // OperationTime is local time.
            var job = new Job()
            {
                ID = jobId,
                HostId = hostId,
                ClusterId = clusterId,
                VirtualMachineSystemId = vmGuid,
                VirtualMachineDbId = vmDbId,
                VmName = "[Unknown Name]",
                JobType = jobType,
                HostType = hostType,
                TriggerType = TriggerType.Manual,
                ScheduledTime = null,
                OperationTime = DateTime.Now,
                OperationParameters = operationParameters
            };




            ServiceReturn res = new ServiceReturn();
            // Declared outside the callback and captured by it. It counts consecutive successful
            // polls that returned no activity.
            int nullProgressContainerCount = 0;

            var helper = new AgentProxyHelper<IAgentService>(logProvider: BlankLogger);
            helper.OpenConnection(ConnectionDetails,
                (serviceProxy) =>
                {
                    Console.WriteLine("Backup Request being sent...");

                    ProgressContainer progress = new ProgressContainer()
                    {
                        Job = null,
                        Progress = null,
                        Status = OperationControllerStatus.Unknown
                    };

                    // An empty connection string is passed to each agent call in this file. A
                    // rejected submission returns at once with the agent's result.
                    res = serviceProxy.AddJob(connectionString: "", job: job);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // Waits 10 seconds after submission before the first poll.
                    System.Threading.Thread.Sleep(10000);
                    Console.WriteLine(@"");
                    int i = 1;

                    // Resets res to a default success so that the loop condition starts out true
                    // after AddJob.
                    res = new ServiceReturn();

                    // Ends when a poll fails, when the status becomes Completed, or after too many
                    // polls with no activity.
                    while (res.ReturnResult == ServiceReturnResult.Success &&
                           progress.Status != OperationControllerStatus.Completed)
                    {
                        System.Threading.Thread.Sleep(1000);

                        var progressStatus = serviceProxy.GetActivityForJob("", jobId);
                        // A successful poll with no data means the agent currently has no activity
                        // for this job.
                        if (progressStatus.ReturnResult == ServiceReturnResult.Success &&
                            progressStatus.ReturnData == null)
                        {
                            // The check comes before the increment, so the loop leaves on the
                            // sixth consecutive empty poll. By then five extra 60-second waits
                            // have passed, about five minutes with no activity.
                            if (nullProgressContainerCount > 4) break;
                            nullProgressContainerCount++;
                            Thread.Sleep(TimeSpan.FromSeconds(60));
                            // Replacing the container with NotInProgress keeps the loop running
                            // until the empty-poll limit is reached or real activity returns.
                            progress = new ProgressContainer()
                            {
                                Status = OperationControllerStatus.NotInProgress
                            };
                        }
                        else
                        {
                            // Any poll that returns data or fails restarts the empty-poll count,
                            // so the limit applies only to consecutive empty replies.
                            nullProgressContainerCount = 0;
                            if (progressStatus.ReturnData != null) progress = progressStatus.ReturnData;
                            // A failed poll is copied into res, which ends the loop through its
                            // condition.
                            if (progressStatus.ReturnResult != ServiceReturnResult.Success)
                                res = new ServiceReturn(progressStatus.ReturnResult, new ErrorMessage());
                            if (res.ReturnResult == ServiceReturnResult.Success && progress.Status != OperationControllerStatus.Unknown &&
                                progress.Status != OperationControllerStatus.Disabling && progress.Status == OperationControllerStatus.Completed)
                            {
                                break;
                            }

                            i++;
                            if (i > 3) i = 1;
                        }
                    }

                    // Waits 30 seconds before asking for the archived result.
                    System.Threading.Thread.Sleep(30000);

                    ArchivedJob archivedJob = null;
                    // The archived job comes back through the out parameter. A failed call returns
                    // here, and that failure is what StartBackup returns.
                    res = serviceProxy.GetJobResult("", jobId, out archivedJob);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // A success result with no archived job is treated as an error and raised
                    // inside the callback.
                    if (archivedJob == null)
                    {
                        throw new Exception("Cannot load Job Result.");
                    }

                    // A result of CompletedWithExceptions adds a further 2-minute wait before the
                    // output lines are printed.
                    if (archivedJob.OperationResult.JobResult == BaseResult.CompletedWithExceptions) System.Threading.Thread.Sleep(120000); //sleep for 2 mins
                    Console.WriteLine(@"");

                    // RESULT= and VERSION= are the machine-readable output lines of a backup.
                    Console.WriteLine(@"RESULT=" + archivedJob.OperationResult.JobResult.ToString());
                    if (archivedJob.OperationResult.TimeStarted.HasValue) {
                        // Printed only when the job recorded a start time. It uses the same
                        // dash-separated pattern that /RestoreVersionTime parses, so the value can
                        // be passed straight to a later restore.
                        Console.WriteLine(@"VERSION=" + archivedJob.OperationTime.ToString("yyyy-MM-dd HH-mm-ss"));
                    }

                });

            // Returns the agent's failure when there is one. Otherwise it returns a default
            // success, whatever res held.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                return res;
            }

            return new ServiceReturn();
        }

        /// <summary>
        /// Builds and submits a restore or offsite restore job, then waits and prints
        /// RESTORE_RESULT= and RESTORE_VERSION=. First it checks the required arguments, then
        /// resolves the backup location, then builds the restore parameters for the target host.
        /// </summary>
        private static ServiceReturn StartRestore()
        {
            Console.WriteLine("Start Restore");

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new Exception("Invalid Cluster Id");
            }

            if (string.IsNullOrEmpty(restoreFromLocation))
            {
                throw new Exception("Invalid restoreFromLocation");
            }

            if (string.IsNullOrEmpty(restoreToHostId))
            {
                throw new Exception("Invalid restoreToHostId");
            }

            if (string.IsNullOrEmpty(restoreToHostManagedByBackupAgentId))
            {
                throw new Exception("Invalid restoreToHostManagedByBackupAgentId");
            }

            if (string.IsNullOrEmpty(restoreToHostAddress))
            {
                throw new Exception("Invalid restoreToHostAddress");
            }

            if (string.IsNullOrEmpty(restoreAsVmName))
            {
                throw new Exception("Invalid restoreAsVmName");
            }

            // The version time is the only nullable requirement. The Value reads below depend on
            // this check.
            if (restoreVersionTime == null)
            {
                throw new Exception("Invalid restoreVersionTime");
            }

            string jobId = Guid.NewGuid().ToString();
            BackupLocation loc = null;
            
            // With a location id, the stored location comes from the agent's configuration through
            // the out parameter. A failed lookup throws, and the branches below then only change
            // fields on that stored object.
            if (!string.IsNullOrEmpty(restoreFromLocationId))
            {
                var helper = new AgentProxyHelper<IAgentService>(logProvider: BlankLogger);
                helper.OpenConnection(ConnectionDetails,
                    (serviceProxy) =>
                    {
                        if (serviceProxy.ConfigGetBackupLocation("", restoreFromLocationId, out loc).ReturnResult !=
                            ServiceReturnResult.Success)
                        {
                            throw  new Exception("Configured backup location could not be found");
                        }
                    });
            }

            if (offsite)
            {

                // Without a location id, an offsite location is built from the arguments: a cloud
                // location with username and password, or a server location.
                if (string.IsNullOrEmpty(restoreFromLocationId))
                {
                    if (restoreFromLocationType == LocationType.Cloud)
                    {
                        loc = new CloudBackupLocation()
                        {
                            Credential = new UserAccountCredential("", restoreFromLocationUsername,
                                restoreFromLocationPassword)

                        };
                    }
                    else
                    {
                        loc = new ServerBackupLocation()
                        {
                            ServerAddress = restoreFromLocation.Replace(@"SERVER:\\", ""),
                            Credential =
                                new UserAccountCredential("", restoreFromLocationUsername, restoreFromLocationPassword)
                        };
                    }
                }

                // Any non-cloud offsite location is cast to ServerBackupLocation. A stored
                // location of another type would throw InvalidCastException here.
                if (restoreFromLocationType != LocationType.Cloud)
                {
                    ((ServerBackupLocation)loc).RealmFolderPath = realmFolderPath;

                    // Only VbkVib backups get these fixed control and data ports. For other
                    // formats the ports are left as built or as stored.
                    if (backupVersionFormat == BackupVersionFormat.VbkVib)
                    {
                        ((ServerBackupLocation) loc).ControlPort = 35116;
                        ((ServerBackupLocation) loc).DataPort = 35117;
                    }
                }

            }
            else
            {
                // A leading backslash selects a network share. The UNC path is always set from the
                // argument, whether the location was built here or loaded from config.
                if (restoreFromLocation.StartsWith(@"\"))
                {
                    // The location is built only when no id was given. With an id, the stored
                    // location must already be a NetworkBackupLocation for the cast below.
                    if (string.IsNullOrEmpty(restoreFromLocationId))
                        loc = new NetworkBackupLocation()
                        {
                            Credential = new NetworkCredential("", restoreFromLocationUsername,
                                restoreFromLocationPassword, restoreFromLocationDomain)
                        };
                    ((NetworkBackupLocation)loc).UncPath = restoreFromLocation;
                }
                else
                {
                    // DeviceId takes the first two characters when the path is longer than two.
                    // For example "D:\Backups" gives "D:"; a shorter value gives "".
                    if (string.IsNullOrEmpty(restoreFromLocationId))
                        loc = new LocalBackupLocation()
                        {
                            DeviceId = restoreFromLocation.Length>2 ? restoreFromLocation.Substring(0, 2) : "",
                            VolumeSerialNumber = restoreFromLocationVolumeSerialNumber
                        };
                    else
                    {
                        ((LocalBackupLocation) loc).TransientOriginalDirectoryForRestore =
                            ((LocalBackupLocation) loc).Directory;
                        ((LocalBackupLocation) loc).SharedAsCredentials = null;
                        ((LocalBackupLocation) loc).SharedAsPath = null;
                    }

                    ((LocalBackupLocation)loc).Directory = restoreFromLocation.Length > 3 ? restoreFromLocation.Substring(3, restoreFromLocation.Length - 3) : "";
                }
            }

            
            // /RestoreSandboxType2=1 turns the job into a sandbox restore. The SandboxRestore and
            // RestoreWithChecksumVerifications flags below are derived from this sub-operation
            // type.
            JobType jobType = new JobType()
            {
                OperationType = offsite
                    ? JobOperationType.OffsiteRestore
                    : JobOperationType.Restore,
                SubOperationType = restoreSandboxType2 ? JobSubOperationType.SandBoxRestore : JobSubOperationType.None,
            };

            BaseOperationParameters operationParameters = null;

            if (offsite)
            {
                // The offsite and local parameter objects are filled with the same values. Only
                // the offsite form can also get a RealmSelector.
                operationParameters = new OffsiteRestoreParameters()
                {
                    RestoreToHost = new Host()
                    {
                        ID = restoreToHostId,
                        ManagedByBackupAgentId = restoreToHostManagedByBackupAgentId,
                        HostType = hostType,
                        HostAddress = restoreToHostAddress,
                        HostPorts = hostType == HostType.HyperV
                            ? new List<int>() {35108}
                            : new List<int>() {443, 7444, 902},

                        HostName = string.IsNullOrEmpty(restoreToChildHostAddress)
                            ? restoreToHostAddress
                            : restoreToChildHostAddress,
                        Credentials = new UserAccountCredential("", restoreToHostUsername,
                            restoreToHostPassword),
                        AuthenticationToken =
                            hostType == HostType.HyperV ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = loc,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = string.IsNullOrEmpty(restoreDecryptionKey) &&
                                                  treatmentType == (int) LocationTreatmentType.EncryptRemovable,
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
                    SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandBoxRestore ,
                    RestoreWithChecksumVerifications = jobType.SubOperationType == JobSubOperationType.SandBoxRestore,
                    BackupVersionFormat = backupVersionFormat,
                    CustomerId = customerId
                };

                // Cloud sources also need a RealmSelector built from the compression, encryption,
                // dedup and key check arguments.
                if (restoreFromLocationType == LocationType.Cloud)
                {
                    ((OffsiteRestoreParameters) operationParameters).RealmSelector = new RealmSelector
                    {
                        EncryptionAlgo = encryptionAlgorithm,
                        Compression = compressionAlgorithm,
                        DedupServiceId = dedupServiceId,
                        EncodedPartition = encodedPartition,
                        KeyCheckValue = keyCheckValue
                    };
                }

            }
            else
            {
                // Non-offsite restore: the same host and option values as above, with no realm
                // selector.
                operationParameters = new RestoreParameters()
                {
                    RestoreToHost = new Host()
                    {
                        ID = restoreToHostId,
                        ManagedByBackupAgentId = restoreToHostManagedByBackupAgentId,
                        HostType = hostType,
                        HostAddress =  restoreToHostAddress,
                        HostPorts = hostType == HostType.HyperV ? new List<int>() { 35108 } : new List<int>() { 443, 7444, 902 }, 
                        
                        HostName = string.IsNullOrEmpty(restoreToChildHostAddress) ? restoreToHostAddress : restoreToChildHostAddress,
                        Credentials = new UserAccountCredential("", restoreToHostUsername,
                            restoreToHostPassword),
                        AuthenticationToken =
                            hostType == HostType.HyperV ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = loc,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = string.IsNullOrEmpty(restoreDecryptionKey) &&
                                                  treatmentType == (int) LocationTreatmentType.EncryptRemovable,
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation) ? @"C:\LannotoRestored" : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
                    SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandBoxRestore ,
                    RestoreWithChecksumVerifications = jobType.SubOperationType == JobSubOperationType.SandBoxRestore,
                    BackupVersionFormat = backupVersionFormat,
                    CustomerId = customerId
               };
            }
                    
            
            // HostId, VmGuid and VmDbId are not checked for a restore and may be empty here.
            // VmName is the new VM name.
            var job = new Job()
            {
                ID = jobId,
                HostId = hostId,
                ClusterId = clusterId,
                VirtualMachineSystemId = vmGuid,
                VirtualMachineDbId = vmDbId,
                VmName = restoreAsVmName,
                JobType = jobType,
                HostType = hostType,
                TriggerType = TriggerType.Manual,
                ScheduledTime = null,
                OperationTime = DateTime.Now,
                OperationParameters = operationParameters
            };

            ServiceReturn res = new ServiceReturn();

            var helper2 = new AgentProxyHelper<IAgentService>(logProvider: BlankLogger);
            helper2.OpenConnection(ConnectionDetails,
                (serviceProxy) =>
                {
                    Console.WriteLine("Restore Request being sent...");

                    ProgressContainer progress = new ProgressContainer()
                    {
                        Job = null,
                        Progress = null,
                        Status = OperationControllerStatus.Unknown
                    };

                    res = serviceProxy.AddJob(connectionString: "", job: job);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // Waits 10 seconds after submission before the first poll, as the backup does.
                    System.Threading.Thread.Sleep(10000);
                    Console.WriteLine(@"");
                    int i = 1;
                    // Declared inside the callback. The else branch below never resets it, so here
                    // the six-poll limit counts every empty reply over the whole wait, not only
                    // consecutive ones.
                    int nullProgressContainerCount = 0;

                    res = new ServiceReturn();

                    while (res.ReturnResult == ServiceReturnResult.Success &&
                           progress.Status != OperationControllerStatus.Completed)
                    {
                        System.Threading.Thread.Sleep(1000);

                        var progressStatus = serviceProxy.GetActivityForJob("", jobId);
                        if (progressStatus.ReturnResult == ServiceReturnResult.Success &&
                            progressStatus.ReturnData == null)
                        {
                            // The limit check runs before the increment, so the loop leaves on the
                            // sixth empty reply counted.
                            if (nullProgressContainerCount > 4) break;
                            nullProgressContainerCount++;
                            Thread.Sleep(TimeSpan.FromSeconds(60));
                            progress = new ProgressContainer()
                            {
                                Status = OperationControllerStatus.NotInProgress
                            };
                        }
                        else
                        {
                            if (progressStatus.ReturnData != null) progress = progressStatus.ReturnData;
                            if (progressStatus.ReturnResult != ServiceReturnResult.Success)
                                res = new ServiceReturn(progressStatus.ReturnResult, new ErrorMessage());
                            // Stops as soon as a successful poll reports Completed. A failed poll
                            // ends the loop through its condition.
                            if (res.ReturnResult == ServiceReturnResult.Success &&
                                progress.Status != OperationControllerStatus.Unknown &&
                                progress.Status != OperationControllerStatus.Disabling &&
                                progress.Status == OperationControllerStatus.Completed)
                            {
                                break;
                            }

                            i++;
                            if (i > 3) i = 1;
                        }
                    }

                    // Waits 5 seconds before fetching the archived result, shorter than the 30
                    // seconds the backup waits.
                    System.Threading.Thread.Sleep(5000);

                    ArchivedJob archivedJob = null;
                    res = serviceProxy.GetJobResult("", jobId, out archivedJob);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // A success result with no archived job is treated as an error and raised
                    // inside the callback.
                    if (archivedJob == null)
                    {
                        throw new Exception("Cannot load Job Result.");
                    }

                    Console.WriteLine(@"RESTORE_RESULT=" + archivedJob.OperationResult.JobResult.ToString());
                    // Prints the requested version, not a value from the archived job. It uses
                    // colons and the invariant culture, unlike the dash-separated pattern that
                    // /RestoreVersionTime accepts.
                    Console.WriteLine(@"RESTORE_VERSION=" + restoreVersionTime.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

                });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                return res;
            }

            return new ServiceReturn();
        }

        /// <summary>
        /// Deletes one VM from a host after loading that host's configuration from the agent. The
        /// host id, the VM GUID and the exact expected delete token are all required before any
        /// connection is made.
        /// </summary>
        private static ServiceReturn StartDeleteVm()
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

            // The token must match this fixed string exactly, and a comparison is made with no
            // trimming or case folding.
            if (deleteAuthToken != "<DELETE_AUTH_TOKEN>")
            {
                throw new Exception("Invalid Delete Auth token");
            }
            
            ServiceReturn res = new ServiceReturn();

            var helper2 = new AgentProxyHelper<IAgentService>(logProvider: BlankLogger);
            helper2.OpenConnection(ConnectionDetails,
                (serviceProxy) =>
                {
                    Host host = null;
                    // Loads the full host record, because DeleteVirtualMachine takes a Host object
                    // and not just its id. A failed call or a null host throws.
                    res = serviceProxy.ConfigGetHost("", hostId, false, out host);
                    if (res.ReturnResult != ServiceReturnResult.Success || host == null)
                    {
                        throw new Exception("Cannot load Host config data.");
                    }

                    Console.WriteLine("Deleting VM...");
                    // Only the system id is known, so the GUID is also passed as the VM name.
                    res = serviceProxy.DeleteVirtualMachine("", host,
                        new VirtualMachine()
                        {
                            VirtualMachineSystemId = vmGuid,
                            VirtualMachineName = vmGuid
                        });
                    // A failed delete throws inside the callback instead of being returned.
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception("Cannot Delete VM.");
                    }
                    Console.WriteLine("VM Deleted");
                });

            // Always returns a default success, because every failure in the callback is raised as
            // an exception.
            return new ServiceReturn();
        }

        /// <summary>
        /// Builds the profile folder provider, the config provider and the credential and
        /// connection managers, then uses a Windows connection provider to read the stored session
        /// token. It prints the token path so that a missing token can be traced.
        /// </summary>
        private static string GetTokenFromDisk()
        {
            Console.WriteLine("Retrieving Token from Disk");
            var profileFolderProvider = new ProfileFolderProvider(new ProductBrandManager(""));
            // The config comes from the SQLite database in the profile folder. The connection
            // manager needs it to build the connection provider.
            IConfig config = GetConfig(profileFolderProvider, BlankLogger);
            var serviceCredentialManagement = new ServiceCredentialManagement(BlankLogger, profileFolderProvider);
            var connectionManager = new ConnectionManager(config, serviceCredentialManagement,
                profileFolderProvider);
            Console.WriteLine("Path where to find token: " + profileFolderProvider.SessionTokenPath);
            var connectionProvider = new WindowsConnectionProvider(profileFolderProvider, String.Empty, BlankLogger, connectionManager,
                serviceCredentialManagement);
            var token = connectionProvider.GetAuthenticationTokenFromDisk();
            Console.WriteLine("Token retrieved from Disk");
            return token;
        }

        /// <summary>
        /// Opens the SQLite config database at the profile's config path with foreign keys turned
        /// off. The same database object and connection details are passed to both the data
        /// definition builder and the ConfigProvider.
        /// </summary>
        private static IConfig GetConfig(IProfileFolderProvider profileFolderProvider,
                                         ILogProvider logProvider) {
            // ------------------------------------------- Config Database -------------------------------------------
            var configDatabaseDetails = new ConnectionStringDetails
            {
                DataSource = profileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };

            IDatabase configDataBase = new SqliteProvider();
            IDataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(configDataBase, configDatabaseDetails);
            return new ConfigProvider(configDataBase, dataDefinitionBuilder, configDatabaseDetails, logProvider);
        }
    }
}
