/*
 * Runs one backup-agent job from the command line and reports the result on the console. Main
 * parses "/Name=value" arguments into static fields, checks that the agent can be reached, and
 * then calls StartBackup, StartRestore or StartDeleteVm. Each of these reads those shared fields
 * and works through an IAgentService proxy inside an OpenConnection callback. Backup and restore
 * add a job, poll its activity until it is processed or keeps returning no data, then fetch the
 * archived job and print KEY=value lines. Hyper-V restores also read an authentication token from
 * local profile storage through GetTokenFromDisk and GetConfig. Main prints the message of any
 * exception it catches and exits with code 1; otherwise it exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Connection.Management;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Vmb.SharedContracts.Constants;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using ProductBrandManager = Lannoto.Providers.PathBuilders.ProductBrandManager;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;

namespace Lannoto.Apps.QA.Console {
    /// <summary>
    /// All parsed options live in static fields that every method reads. Parsing in Main must
    /// therefore finish before any Start method runs, and a single process handles one operation.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Whitelist of argument names, matched case-sensitively against the text before '='. To
        /// add an option, put its name here and also add a case to Main's switch. A listed name
        /// with no case in the switch reaches the default branch and still aborts the run.
        /// </summary>
        private static readonly string[] Arguments = {
            "/AgentAddress",
            "/AgentPort",
            "/HostID",
            "/HostType",
            "/VmGuid",
            "/Operation",
            "/Offsite",
            "/ClusterID",
            "/VmDbID",
            "/RestoreVersionTime",
            "/RestoreAsVmName",
            "/RestoreVmOriginalName",
            "/RestoreToLocation",
            "/RestoreToDatastore",
            "/RestoreToHostId",
            "/RestoreToHostManagedByBackupAgentId",
            "/RestoreToHostAddress",
            "/RestoreToHostUsername",
            "/RestoreToHostPassword",
            "/RestoreToChildHostAddress",
            "/RestoreFromLocation",
            "/RestoreFromLocationId",
            "/RestoreFromLocationVolumeSerialNumber",
            "/RestoreFromLocationDomain",
            "/RestoreFromLocationUsername",
            "/RestoreFromLocationPassword",
            "/RestoreFromLocationType",
            "/RestoreDecryptionKey",
            "/RestoreOverwrite",
            "/RestoreDisableNicCard",
            "/RestoreSandboxType2",
            "/BackupVersionFormat",
            "/RealmId",
            "/CustomerId",
            "/RootFolderName",
            "/RealmFolderPath",           
            "/DedupServiceId",
            "/CompressionAlgorithm",
            "/EncryptionAlgorithm",
            "/KeyCheckValue",
            "/EncodedPartition",
            "/DeleteAuthToken",
            "/TreatmentType",
            "/RunRetentionOlderThan",
        };

        /// <summary>
        /// Empty string means "not given". The IsNullOrEmpty checks in StartBackup and
        /// StartDeleteVm reject it, but StartRestore copies it into the Job unchecked.
        /// </summary>
        private static string hostId = "";
        /// <summary>
        /// Defaults to HyperV when /HostType is absent. StartRestore uses this value to choose the
        /// host port list and to decide whether a token is read from disk.
        /// </summary>
        private static HostType hostType = HostType.HyperV;
        private static string clusterId = "";
        private static string agentAddress = "";
        private static string agentPort = "";
        private static string vmGuid = "";
        private static string vmDbId = "";

        /// <summary>
        /// Main refuses to run while this is still None. The value comes from a plain int cast, so
        /// undefined numbers pass parsing and are only rejected by the dispatch switch.
        /// </summary>
        private static Operation operation = Operation.None;
        /// <summary>
        /// Null means /RestoreVersionTime was not supplied, and StartRestore throws in that case.
        /// The value is parsed with dashes in the time part, for example "HH-mm-ss" rather than
        /// "HH:mm:ss".
        /// </summary>
        private static DateTime? restoreVersionTime = null;
        private static DateTime? runRetentionOlderThan = null;
        private static string restoreAsVmName = "";
        private static string restoreVmOriginalName = "";
        /// <summary>
        /// -1 means "not given". StartRestore sets LoadDecryptionKeyFromConfig only when this is
        /// exactly 2 and no /RestoreDecryptionKey was passed.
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
        /// Has no initializer, so it holds the enum's zero value until /RestoreFromLocationType
        /// sets it. Only the offsite restore path reads it, to choose between a cloud location and
        /// a server location.
        /// </summary>
        private static Lannoto.Vmb.SharedContracts.Data.Config.LocationType restoreFromLocationType;

        private static string restoreToLocation = "";

        private static string restoreFromLocation = "";
        private static string restoreFromLocationId = "";
        private static string restoreFromLocationVolumeSerialNumber = "";
        private static string restoreFromLocationDomain = "";
        private static string restoreFromLocationUsername = "";
        private static string restoreFromLocationPassword = "";
        private static string restoreDecryptionKey = "";
        private static long keyCheckValue;
        private static string realmFolderPath = "";
        private static string dedupServiceId = "";
        private static CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.Unknown;
        private static EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.AES256;
        /// <summary>
        /// Starts as null rather than "", unlike most string options.
        /// </summary>
        private static string encodedPartition = null;
        /// <summary>
        /// Left at the enum's zero value unless supplied. Offsite restores from a non-cloud
        /// location accept only RealmFoldersApril2020 and throw BackupFormatNotSupportedException
        /// for any other value.
        /// </summary>
        private static BackupVersionFormat backupVersionFormat;
        private static string customerId;
        private static bool restoreOverwrite = false;
        private static bool restoreDisableNicCard = false;
        /// <summary>
        /// Turns backup into an offsite copy and restore into an offsite restore. Only "/Offsite=1"
        /// sets it; any other integer leaves it false.
        /// </summary>
        private static bool offsite = false;
        private static bool restoreSandboxType2 = false;
        private static string deleteAuthToken = "";
        /// <summary>
        /// Shared by every connection. SetupConnection sets the address, port and security mode on
        /// this one instance, and each later OpenConnection call reuses it.
        /// </summary>
        private static readonly AgentConnectionDetails ConnectionDetails = new AgentConnectionDetails();
        private static readonly BlankLogProvider BlankLogger = new BlankLogProvider();
        

        /// <summary>
        /// Any exception, whether from parsing, validation or a failed result, lands in the catch
        /// below. So every failure path prints one message and exits with code 1.
        /// </summary>
        private static void Main(string[] args) {
            try
            {
                // An argument without '=' is skipped silently; for example, a bare "/Offsite"
                // changes nothing.
                foreach (string x in args)
                {
                    if (x.Contains("="))
                    {
                        // The name is the text before the first '=' and the value is everything
                        // after it, so values may contain '='. For example,
                        // "/RestoreFromLocationPassword=a=b" stores "a=b".
                        var arg = x.Substring(0, x.IndexOf("=", StringComparison.Ordinal));
                        // An unknown name stops parsing immediately, and Main prints this message
                        // with the offending name.
                        if (!Arguments.Contains(arg))
                            throw new Exception("Invalid Argument " + arg);

                        switch (arg)
                        {
                            case "/HostID":
                                hostId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/HostType":
                                // Enum options are cast from int.Parse without a range check.
                                // Non-numeric text throws FormatException, which is caught in
                                // Main.
                                hostType = (HostType)int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/AgentAddress":
                                agentAddress = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/AgentPort":
                                agentPort = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/VmGuid":
                                vmGuid = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/VmDbID":
                                vmDbId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/ClusterID":
                                clusterId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/Operation":
                                operation = (Operation)int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/Offsite":
                                // Boolean options compare the parsed integer with 1, so "0", "2"
                                // and "-1" all mean false.
                                offsite = (int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)) == 1);
                                break;
                            case "/RestoreVersionTime":
                                // ParseExact with a null provider uses the current culture, and
                                // the text must match the format exactly. The VERSION line printed
                                // by StartBackup uses this same dash format, so it can be passed
                                // back in here.
                                restoreVersionTime = (DateTime.ParseExact(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null));
                                break;
                            case "/RestoreAsVmName":
                                restoreAsVmName = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreVmOriginalName":
                                restoreVmOriginalName = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToDatastore":
                                restoreToDatastore = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToHostId":
                                restoreToHostId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToHostManagedByBackupAgentId":
                                restoreToHostManagedByBackupAgentId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToHostAddress":
                                restoreToHostAddress = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToHostUsername":
                                restoreToHostUsername = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToHostPassword":
                                restoreToHostPassword = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToChildHostAddress":
                                restoreToChildHostAddress = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreToLocation":
                                restoreToLocation = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocation":
                                restoreFromLocation = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationId":
                                restoreFromLocationId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationDomain":
                                restoreFromLocationDomain = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationVolumeSerialNumber":
                                restoreFromLocationVolumeSerialNumber = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationUsername":
                                restoreFromLocationUsername = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationPassword":
                                restoreFromLocationPassword = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreFromLocationType":
                                restoreFromLocationType = (Lannoto.Vmb.SharedContracts.Data.Config.LocationType)int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreDecryptionKey":
                                restoreDecryptionKey = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RestoreOverwrite":
                                restoreOverwrite = (int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)) == 1);
                                break;
                            case "/RestoreDisableNicCard":
                                restoreDisableNicCard = (int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)) == 1);
                                break;
                            case "/RestoreSandboxType2":
                                restoreSandboxType2 = (int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)) == 1);
                                break;
                            case "/BackupVersionFormat":
                                backupVersionFormat = (BackupVersionFormat)int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/RealmFolderPath":
                                realmFolderPath = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/DedupServiceId":
                                dedupServiceId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/CompressionAlgorithm":
                                // ushort.Parse rejects negative numbers and values above 65535
                                // with an OverflowException before the enum cast.
                                compressionAlgorithm = (CompressionAlgorithm)(ushort.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)));
                                break;
                            case "/EncryptionAlgorithm":
                                encryptionAlgorithm = (EncryptionAlgorithm)(ushort.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)));
                                break;
                            case "/KeyCheckValue":
                                // Convert.ToInt64 throws on text that is not a valid 64-bit
                                // integer, and Main's catch reports it.
                                keyCheckValue = Convert.ToInt64(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/EncodedPartition":
                                encodedPartition = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/CustomerId":
                                customerId = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            case "/TreatmentType":
                                treatmentType = (int.Parse(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1)));
                                break;
                            case "/RunRetentionOlderThan":
                                runRetentionOlderThan = (DateTime.ParseExact(x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1), "yyyy-MM-dd HH-mm-ss", null));
                                break;
                            case "/DeleteAuthToken":
                                deleteAuthToken = (x.Substring(x.IndexOf("=", StringComparison.Ordinal) + 1));
                                break;
                            // Reached only by names that passed the whitelist but have no case
                            // above. The message here omits the argument name.
                            default:
                                throw new Exception("Invalid Argument");
                        }
                    }
                }

                // Checked after every argument is read, so /Operation may appear anywhere in the
                // list.
                if (operation == Operation.None)
                    throw new Exception("No Operation Specified");

                // Connectivity is tested before any operation-specific validation. The result is
                // printed whether or not it succeeded.
                ServiceReturn res = SetupConnection();
                WriteReturnResult(res);
                if (res.ReturnResult != ServiceReturnResult.Success)
                    throw new Exception("Cannot connect to Agent");

                switch (operation)
                {
                    case Operation.Backup:
                        res = StartBackup();
                        break;
                    case Operation.Restore:
                        res = StartRestore();
                        break;
                    // These three operations throw NotImplementedException. Its message is printed
                    // by the catch below, and the exit code is 1.
                    case Operation.ChangeTreatment:
                        throw new NotImplementedException();
                    case Operation.RunRetention:
                        throw new NotImplementedException();
                    case Operation.RunWanRetention:
                        throw new NotImplementedException();
                    case Operation.DeleteVm:
                        res = StartDeleteVm();
                        break;
                    // Covers enum values that are not defined, such as "/Operation=2". The run
                    // fails with an Error result, which is printed before Main throws.
                    default:
                        ErrorMessage em = new ErrorMessage();
                        em.AddTopLevelItem("Invalid Parameter", ErrorMessageOperationType.None);
                        res = new ServiceReturn(ServiceReturnResult.Error, em, null, null);
                        break;
                }

                // Printed before the success check, so a failing run shows the result and its
                // error items ahead of the exception message.
                WriteReturnResult(res);
                if (res.ReturnResult != ServiceReturnResult.Success)
                    throw new Exception("Cannot perform operation");

            }
            catch (Exception e)
            {
                // Only the message is written; the exception type and stack trace are not shown.
                System.Console.WriteLine(e.Message);
                // Exit ends the process here, so the Exit(0) below runs only when the try block
                // completes without an exception.
                Environment.Exit(1);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Prints the result between two dashed rulers, then one line per error item showing its
        /// code and parameters. When ReturnMessage is null, only the result name is printed.
        /// </summary>
        private static void WriteReturnResult(ServiceReturn res)
        {
            System.Console.WriteLine("------------------------------------------------------------");
            System.Console.WriteLine(res.ReturnResult.ToString());

            if (res.ReturnMessage != null)
            {
                foreach (var entry in res.ReturnMessage.Items)
                {
                    System.Console.WriteLine(entry.ErrorCode + " " + entry.ErrorParameters);
                }
            }

            System.Console.WriteLine("------------------------------------------------------------");
        }
        /// <summary>
        /// Applies the optional agent address and port, then opens and closes a connection with an
        /// empty callback only to prove that the agent can be reached. Any exception becomes an
        /// Error result instead of propagating, so Main prints the result before it aborts.
        /// </summary>
        private static ServiceReturn SetupConnection()
        {
            System.Console.WriteLine("Connecting to Agent...");
            // An empty address or port keeps whatever value AgentConnectionDetails already holds.
            if (!string.IsNullOrEmpty(agentAddress))
                ConnectionDetails.ServerAddress = agentAddress;

            if (!string.IsNullOrEmpty(agentPort))
                ConnectionDetails.ServerPort = agentPort;

            // Set on the shared details object, so every later connection in this run also uses
            // integrated Windows security.
            ConnectionDetails.UseIntegratedWindowsSecurity = true;

            // A default-constructed ServiceReturn is used throughout as the success value; the
            // polling loops depend on this too.
            var res = new ServiceReturn();
            try
            {
                // The empty callback only opens and closes the connection; nothing is called on
                // the proxy.
                new AgentProxyHelper<IAgentService>(BlankLogger).OpenConnection(ConnectionDetails, serviceProxy => { }, null);
            }
            catch (Exception)
            {
                // The exception's detail is dropped. Main therefore prints only the Error result,
                // followed by "Cannot connect to Agent".
                res = new ServiceReturn(ServiceReturnResult.Error, new ErrorMessage(), null, null);
            }

            return res;
        }

        /// <summary>
        /// Validates the backup arguments, submits one manual job, waits for it to finish, and
        /// prints RESULT and, when available, VERSION. A failed AddJob, a failed poll or a failed
        /// result lookup is returned as the result; other problems throw.
        /// </summary>
        private static ServiceReturn StartBackup()
        {
            System.Console.WriteLine("Start Backup");

            // All four identifiers are required for a backup. These throws reach Main's catch
            // directly.
            if (string.IsNullOrEmpty(hostId))
                throw new Exception("Invalid Host Id");
            if (string.IsNullOrEmpty(clusterId))
                throw new Exception("Invalid Cluster Id");
            if (string.IsNullOrEmpty(vmDbId))
                throw new Exception("Invalid Vm DB Id");
            if (string.IsNullOrEmpty(vmGuid))
                throw new Exception("Invalid Vm Guid");


            // The same generated ID is used to add the job, to poll its activity and to look up
            // its archived result.
            var jobId = Guid.NewGuid().ToString();
            var jobType = new JobType()
            {
                OperationType = offsite ? JobOperationType.OffsiteCopy : JobOperationType.Backup,
                SubOperationType = JobSubOperationType.None
            };
            // The parameter class has to match the operation type chosen above:
            // OffsiteCopyParameters for offsite, BackupParameters otherwise.
            BaseOperationParameters param = null;
            if (offsite)
                param = new OffsiteCopyParameters();
            else
                param = new BackupParameters();

            // The VM name is not taken from the arguments, so a fixed text stands in for it.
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
                OperationParameters = param
            };

            var res = new ServiceReturn();
            // Counts consecutive polls that succeed but return no activity data. The lambda below
            // captures and updates it.
            int nullProgressContainerCount = 0;


            // All agent calls run inside this callback, which assigns the captured res. The result
            // check after OpenConnection sees whatever the callback last stored.
            new AgentProxyHelper<IAgentService>(BlankLogger).OpenConnection(ConnectionDetails,
                serviceProxy =>
                {
                    System.Console.WriteLine("Backup Request being sent...");
                    // Starts as Pending so that the polling loop's condition is true on its first
                    // check.
                    ProgressContainer progressContainer = new ProgressContainer()
                    {
                        Job = null,
                        Progress = null,
                        Status = OperationControllerStatus.Pending
                    };

                    // If AddJob fails, the callback returns at once and that failure becomes
                    // StartBackup's result.
                    res = serviceProxy.AddJob(job);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                        return;

                    // Waits ten seconds before the first poll.
                    Thread.Sleep(10000);

                    System.Console.WriteLine("");

                    int splineCursor = 1;
                    // res is reset so that the loop condition tracks poll outcomes rather than the
                    // AddJob result.
                    res = new ServiceReturn();
                    while (res.ReturnResult == ServiceReturnResult.Success &&
                           progressContainer.Status != OperationControllerStatus.Processed)
                    {
                        Thread.Sleep(1000);

                        var getActivityRes = serviceProxy.GetActivityForJob(jobId);
                        // A successful reply with no data counts as an idle poll. Each idle poll
                        // waits another 60 seconds and substitutes a Processing container so the
                        // loop keeps going. With the counter starting at 0, five idle polls raise
                        // it to 5, and the sixth consecutive idle poll breaks out.
                        if (getActivityRes.ReturnResult == ServiceReturnResult.Success &&
                            getActivityRes.ReturnData == null)
                        {
                            if (nullProgressContainerCount > 4)
                                break;
                            nullProgressContainerCount++;
                            Thread.Sleep(60000);
                            progressContainer = new ProgressContainer()
                            {
                                Status = OperationControllerStatus.Processing
                            };
                        }
                        else
                        {
                            // Any poll that returns data or an error resets the idle counter, so
                            // only an unbroken run of empty replies ends the wait.
                            nullProgressContainerCount = 0;
                            // If a poll fails without data, the previous container is kept; the
                            // error res set next ends the loop.
                            if (getActivityRes.ReturnData != null) progressContainer = getActivityRes.ReturnData;
                            // A failed poll turns into an Error res with an empty message, which
                            // ends the loop and makes StartBackup return that failure.
                            if (getActivityRes.ReturnResult != ServiceReturnResult.Success)
                                res = new ServiceReturn(getActivityRes.ReturnResult, new ErrorMessage(), null, null);
                            if (res.ReturnResult == ServiceReturnResult.Success &&
                                progressContainer.Status != OperationControllerStatus.Pending &&
                                progressContainer.Status != OperationControllerStatus.Pending && progressContainer.Status == OperationControllerStatus.Processed)
                                break;
                            // Cycles through 1, 2, 3 and back to 1 on each poll that does not
                            // break.
                            splineCursor++;

                            if (splineCursor > 3)
                                splineCursor = 1;
                        }
                    }

                    // Waits 30 seconds after the loop before asking for the archived result,
                    // whether the job reached Processed or the idle limit ended the wait.
                    Thread.Sleep(30000);
                    ArchivedJob archivedJob = null;
                    res = serviceProxy.GetJobResult("", jobId, out archivedJob);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                        return;
                    // A successful lookup that returns no archived job throws instead of returning
                    // a result.
                    if (archivedJob == null)
                        throw new Exception("Cannot load Job Result.");
                    // A Failed job result adds a two-minute wait before the output is printed.
                    if(archivedJob.OperationResult.JobResult == BaseResult.Failed)
                        Thread.Sleep(120000);

                    System.Console.WriteLine("");
                    // Printed as RESULT=<JobResult name>. VERSION is added only when the result
                    // has a start time, and it uses the job's OperationTime in the same format
                    // that /RestoreVersionTime accepts.
                    System.Console.WriteLine($"RESULT={archivedJob.OperationResult.JobResult.ToString()}");
                    if (archivedJob.OperationResult.TimeStarted != null)
                        System.Console.WriteLine($"VERSION={archivedJob.OperationTime.ToString("yyyy-MM-dd HH-mm-ss")}");

                }, null);

            if (res.ReturnResult != ServiceReturnResult.Success)
                return res;

            return new ServiceReturn();
        }
        /// <summary>
        /// Builds the backup location and the restore parameters from the arguments, then submits
        /// and polls the job the same way StartBackup does. It prints RESTORE_RESULT and
        /// RESTORE_VERSION.
        /// </summary>
        private static ServiceReturn StartRestore()
        {
            System.Console.WriteLine("Start Restore");
            // A restore needs the cluster, source location, target host details, new VM name and
            // version time. hostId, vmGuid and vmDbId may stay empty.
            if (string.IsNullOrEmpty(clusterId))
                throw new Exception("Invalid Cluster Id");
            if (string.IsNullOrEmpty(restoreFromLocation))
                throw new Exception("Invalid restoreFromLocation");
            if (string.IsNullOrEmpty(restoreToHostId))
                throw new Exception("Invalid restoreToHostId");
            if (string.IsNullOrEmpty(restoreToHostManagedByBackupAgentId))
                throw new Exception("Invalid restoreToHostManagedByBackupAgentId");
            if (string.IsNullOrEmpty(restoreToHostAddress))
                throw new Exception("Invalid restoreToHostAddress");
            if (string.IsNullOrEmpty(restoreAsVmName))
                throw new Exception("Invalid restoreAsVmName");
            if (restoreVersionTime == null)
                throw new Exception("Invalid restoreVersionTime");

            var jobId = Guid.NewGuid().ToString();
            BackupLocation loc = null;

            // With /RestoreFromLocationId, the location object comes from the agent's
            // configuration. The branches below then only adjust it, and each cast there requires
            // the stored location to be of the matching subclass.
            if (! String.IsNullOrEmpty(restoreFromLocationId))
            {
                // Load the backup location from the config.
                new AgentProxyHelper<IAgentService>(BlankLogger).OpenConnection(ConnectionDetails,
                    serviceProxy =>
                    {
                        // loc is captured by the lambda and assigned through the out parameter. A
                        // lookup failure throws, and the exception reaches Main.
                        var res = serviceProxy.ConfigGetBackupLocation("", restoreFromLocationId, out loc);
                        if (res.ReturnResult != ServiceReturnResult.Success)
                            throw new Exception("Configured backup location could not be found");
                    }, null);
            }
          
            // Offsite restores take the location type from /RestoreFromLocationType. Non-offsite
            // restores infer it from the shape of the path instead.
            if (offsite)
            {
                // Without a configured location ID, a new location is built from the command-line
                // credentials.
                if (String.IsNullOrEmpty(restoreFromLocationId))
                {
                    // If no configured location is being used, build one from the args.
                    if (restoreFromLocationType == Lannoto.Vmb.SharedContracts.Data.Config.LocationType.CloudBackupAgent)
                    {
                        loc = new CloudBackupLocation()
                              {
                                  Credential = new UserAccountCredential("", restoreFromLocationUsername, restoreFromLocationPassword)
                              };
                    }
                    else
                    {
                        // Every occurrence of the literal prefix SERVER: followed by two
                        // backslashes is removed. For example, that prefix followed by "host1"
                        // leaves "host1" as the server address.
                        var sbl = new ServerBackupLocation()
                                  {
                                      ServerAddress = restoreFromLocation.Replace(@"SERVER:\\", ""),
                                      Credential = new UserAccountCredential("", restoreFromLocationUsername, restoreFromLocationPassword)
                                  };

                        loc = sbl;
                    }
                }

                // Every non-cloud type is treated as a ServerBackupLocation, whether it was built
                // above or loaded from configuration.
                if (restoreFromLocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.CloudBackupAgent)
                {
                    ((ServerBackupLocation)loc).RealmFolderPath = realmFolderPath;

                    // Only this format is accepted here. It fixes the control and data ports on
                    // the location; any other format throws.
                    if (backupVersionFormat == BackupVersionFormat.RealmFoldersApril2020)
                    {
                        ((ServerBackupLocation)loc).ControlPort = 36001;
                        ((ServerBackupLocation)loc).DataPort = 36000;
                    }
                    else
                    {
                        throw new BackupFormatNotSupportedException(backupVersionFormat);
                    }
                }
            }
            else if (restoreFromLocation.StartsWith("\\"))
            {
                // A non-offsite path that starts with a backslash, such as a UNC share, is a
                // network location. The credential includes the domain from
                // /RestoreFromLocationDomain, and the full path becomes UncPath.
                if (String.IsNullOrEmpty(restoreFromLocationId))
                {
                    loc = new NetworkBackupLocation()
                    {
                        Credential = new NetworkCredential("",
                                                           restoreFromLocationUsername,
                                                           restoreFromLocationPassword,
                                                           restoreFromLocationDomain)
                    };
                }
                ((NetworkBackupLocation)loc).UncPath = restoreFromLocation;
            }
            else
            {
                // Any other path is treated as local. A configured location keeps its old
                // Directory in TransientOriginalDirectoryForRestore and has its share settings
                // cleared. Directory is then set to everything after the first three characters,
                // so "D:\Backups\X" becomes "Backups\X", and a path of three characters or fewer
                // gives "".
                if (String.IsNullOrEmpty(restoreFromLocationId))
                {
                    // DeviceId is the first two characters, so "D:\Backups" gives "D:". A path of
                    // two characters or fewer gives "".
                    loc = new LocalBackupLocation()
                    {
                        DeviceId = restoreFromLocation.Length > 2 ? restoreFromLocation.Substring(0, 2) : "",
                        VolumeSerialNumber = restoreFromLocationVolumeSerialNumber
                    };
                }
                else
                {
                    ((LocalBackupLocation)loc).TransientOriginalDirectoryForRestore = ((LocalBackupLocation)loc).Directory;
                    ((LocalBackupLocation)loc).SharedAsCredentials = null;
                    ((LocalBackupLocation)loc).SharedAsPath = null;
                }

                ((LocalBackupLocation)loc).Directory = restoreFromLocation.Length > 3 ? restoreFromLocation.Substring(3, restoreFromLocation.Length - 3) : "";
            }

            // Sandbox restores are selected only by /RestoreSandboxType2=1, and that same sub-type
            // later switches on SandboxRestore and RestoreWithChecksumVerifications.
            var jobType = new JobType()
            {
                OperationType = offsite ? JobOperationType.OffsiteRestore : JobOperationType.Restore,
                SubOperationType = restoreSandboxType2 ? JobSubOperationType.SandboxRestoreForRemediation : JobSubOperationType.None
            };

            BaseOperationParameters param = null;
            if (offsite)
            {
                // Non-HyperV hosts get three ports and HyperV gets one. HostName falls back to the
                // host address when no child host is given. Only HyperV triggers GetTokenFromDisk,
                // which reads local profile files while the parameters are being built. An empty
                // /RestoreToLocation sends both restore paths to the same fixed default folder on
                // C:, and an empty datastore becomes null.
                param = new OffsiteRestoreParameters()
                {
                    RestoreToHost = new Host()
                                    {
                                        ID = restoreToHostId,
                                        ManagedByBackupAgentId = restoreToHostManagedByBackupAgentId,
                                        HostType = hostType,
                                        HostAddress = restoreToHostAddress,
                                            
                                        HostPorts = hostType != HostType.HyperV
                                            ? new List<int> {
                                                Ports.BackupAgent.TcpControlPort443, 7444, Ports.BackupAgent.TcpTransferPortFileCopy902
                                            }
                                            : new List<int> {
                                                Ports.BackupAgent.V9DefaultPort
                                            },

                                        HostName = string.IsNullOrEmpty(restoreToChildHostAddress) ? restoreToHostAddress : restoreToChildHostAddress,
                                        Credentials = new UserAccountCredential("", restoreToHostUsername, restoreToHostPassword),
                                        AuthenticationToken = hostType == HostType.HyperV ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = loc,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = (string.IsNullOrEmpty(restoreDecryptionKey) && treatmentType == 2),
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation)
                        ? "C:\\VellarelRestored"
                        : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation)
                        ? "C:\\VellarelRestored"
                        : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
                    SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandboxRestoreForRemediation,
                    RestoreWithChecksumVerifications = jobType.SubOperationType == JobSubOperationType.SandboxRestoreForRemediation,
                    BackupVersionFormat = backupVersionFormat
                };
            }
            else
            {
                // Same field mapping as the offsite branch, but it builds RestoreParameters. Any
                // change to one builder has to be repeated in the other.
                param = new RestoreParameters()
                {
                    RestoreToHost = new Host()
                                    {
                                        ID = restoreToHostId,
                                        ManagedByBackupAgentId = restoreToHostManagedByBackupAgentId,
                                        HostType = hostType,
                                        HostAddress = restoreToHostAddress,

                                        HostPorts = hostType != HostType.HyperV
                                            ? new List<int> { 
                                                Ports.BackupAgent.TcpControlPort443, 7444, Ports.BackupAgent.TcpTransferPortFileCopy902
                                        }
                                            : new List<int> {
                                                Ports.BackupAgent.V9DefaultPort
                                        },
                                        HostName = string.IsNullOrEmpty(restoreToChildHostAddress) ? restoreToHostAddress : restoreToChildHostAddress,
                                        Credentials = new UserAccountCredential("", restoreToHostUsername, restoreToHostPassword),
                                        AuthenticationToken = hostType == HostType.HyperV ? GetTokenFromDisk() : null
                    },
                    RestoreFromLocation = loc,
                    DecryptionKey = restoreDecryptionKey,
                    DisableNicCard = restoreDisableNicCard,
                    LoadDecryptionKeyFromConfig = (string.IsNullOrEmpty(restoreDecryptionKey) && treatmentType == 2),
                    Overwrite = restoreOverwrite,
                    OldRestoreVmName = restoreVmOriginalName,
                    NewRestoreVmName = restoreAsVmName,
                    VhdRestorePath = string.IsNullOrEmpty(restoreToLocation)
                        ? "C:\\VellarelRestored"
                        : restoreToLocation,
                    MainRestorePath = string.IsNullOrEmpty(restoreToLocation)
                        ? "C:\\VellarelRestored"
                        : restoreToLocation,
                    VersionTime = restoreVersionTime.Value,
                    DataStoreName = !string.IsNullOrEmpty(restoreToDatastore) ? restoreToDatastore : null,
                    SandboxRestore = jobType.SubOperationType == JobSubOperationType.SandboxRestoreForRemediation,
                    RestoreWithChecksumVerifications =
                        jobType.SubOperationType == JobSubOperationType.SandboxRestoreForRemediation,
                    BackupVersionFormat = backupVersionFormat
                };
            }

            // The job's VM name is the requested new name. The host and VM identifiers are copied
            // even when they were not supplied.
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
                OperationParameters = param
            };

            // The callback below follows the backup flow. Differences: it waits 5 seconds rather
            // than 30 before fetching the result, it adds no extra wait for a failed job, and it
            // prints different keys.
            var res = new ServiceReturn();
            new AgentProxyHelper<IAgentService>(BlankLogger).OpenConnection(ConnectionDetails,
                serviceProxy =>
                {
                    System.Console.WriteLine("Restore Request being sent...");
                    ProgressContainer progressContainer = new ProgressContainer()
                    {
                        Job = null,
                        Progress = null,
                        Status = OperationControllerStatus.Pending
                    };

                    res = serviceProxy.AddJob(job);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                        return;

                    Thread.Sleep(10000);

                    System.Console.WriteLine("");

                    int splineCursor = 1;
                    // Declared inside the callback and never reset, so empty replies add up over
                    // the whole poll. Five of them in total let the next one end the loop.
                    int nullProgressContainerCount = 0;
                    res = new ServiceReturn();
                    while (res.ReturnResult == ServiceReturnResult.Success &&
                           progressContainer.Status != OperationControllerStatus.Processed)
                    {
                        Thread.Sleep(1000);

                        var getActivityRes = serviceProxy.GetActivityForJob(jobId);
                        if (getActivityRes.ReturnResult == ServiceReturnResult.Success &&
                            getActivityRes.ReturnData == null)
                        {
                            // The same threshold as in backup: the idle poll that finds the
                            // counter at 5 breaks out.
                            if (nullProgressContainerCount > 4)
                                break;
                            nullProgressContainerCount++;
                            Thread.Sleep(60000);
                            progressContainer = new ProgressContainer()
                            {
                                Status = OperationControllerStatus.Processing,
                            };
                        }
                        else
                        {
                            // A failed poll keeps the last container it received and ends the loop
                            // through the Error res set next.
                            if (getActivityRes.ReturnData != null) progressContainer = getActivityRes.ReturnData;
                            if (getActivityRes.ReturnResult != ServiceReturnResult.Success)
                                res = new ServiceReturn(getActivityRes.ReturnResult, new ErrorMessage(), null, null);
                            if (res.ReturnResult == ServiceReturnResult.Success &&
                                progressContainer.Status != OperationControllerStatus.Pending &&
                                progressContainer.Status != OperationControllerStatus.Pending && progressContainer.Status == OperationControllerStatus.Processed)
                                break;
                            splineCursor++;

                            if (splineCursor > 3)
                                splineCursor = 1;
                        }
                    }

                    // Only a short wait before the result lookup. An empty first argument is
                    // passed to GetJobResult, as in backup.
                    Thread.Sleep(5000);
                    ArchivedJob archivedJob = null;
                    res = serviceProxy.GetJobResult("", jobId, out archivedJob);
                    if (res.ReturnResult != ServiceReturnResult.Success)
                        return;
                    if (archivedJob == null)
                        throw new Exception("Cannot load Job Result.");

                    // RESTORE_VERSION echoes the requested version with colons, in invariant
                    // culture. This differs from the dash format that /RestoreVersionTime accepts.
                    System.Console.WriteLine($"RESTORE_RESULT={archivedJob.OperationResult.JobResult.ToString()}");
                    System.Console.WriteLine($"RESTORE_VERSION={restoreVersionTime.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
                }, null);

            if (res.ReturnResult != ServiceReturnResult.Success)
                return res;

            return new ServiceReturn();
        }

        /// <summary>
        /// Deletes one VM on a configured host. Every failure inside the callback throws rather
        /// than being returned.
        /// </summary>
        private static ServiceReturn StartDeleteVm()
        {
            System.Console.WriteLine("Start Delete VM");

            // Requires the host ID and VM GUID, plus an auth token that exactly matches a fixed
            // literal using ordinal string comparison.
            if (string.IsNullOrEmpty(hostId))
                throw new Exception("Invalid Host Id");
            if (string.IsNullOrEmpty(vmGuid))
                throw new Exception("Invalid Vm Guid");
            if (deleteAuthToken != "<delete-auth-token>")
                throw new Exception("Invalid Delete Auth token");

            var res = new ServiceReturn();
            new AgentProxyHelper<IAgentService>(BlankLogger).OpenConnection(ConnectionDetails, serviceProxy =>
            {
                Lannoto.Vmb.SharedContracts.Data.Config.Host host = null;
                // Host details come from the agent's configuration; a failed lookup or a missing
                // host aborts the run.
                res = serviceProxy.ConfigGetHostDetailsOnly(hostId, out host);
                if (res.ReturnResult != ServiceReturnResult.Success || host == null)
                    throw new Exception("Cannot load Host config data.");

                
                System.Console.WriteLine("Deleting VM...");
                // Both the system ID and the name of the VM are set to the GUID given on the
                // command line.
                res = serviceProxy.DeleteVirtualMachine("", host, new VirtualMachine()
                {
                    VirtualMachineSystemId = vmGuid,
                    VirtualMachineName = vmGuid
                });

                if (res.ReturnResult != ServiceReturnResult.Success)
                    throw new Exception("Cannot Delete VM.");
                System.Console.WriteLine("VM Deleted");

            }, null);
            
            // A new result is returned rather than the callback's res, so reaching this line means
            // the callback threw nothing.
            return new ServiceReturn();
            
        }

        /// <summary>
        /// Reads the stored session token that StartRestore attaches to HyperV target hosts. It
        /// builds the profile, config, credential and connection providers that
        /// WindowsConnectionProvider needs, then asks it for the token on disk.
        /// </summary>
        private static string GetTokenFromDisk()
        {
            System.Console.WriteLine("Retrieving Token from Disk");
            var profileFolderProvider =
                new ProfileFolderProvider(new ProductBrandManager(""), null);

            // The configuration is opened from the local profile database and passed to
            // ConnectionManager below.
            var config = GetConfig(profileFolderProvider, BlankLogger);

            var credentialManager = new ServiceCredentialManagement(
                BlankLogger,
                profileFolderProvider);

            var connectionManager = new ConnectionManager(config, credentialManager, profileFolderProvider);

            // The session token path is printed before the read, so a failed read can be traced to
            // the exact file location.
            System.Console.WriteLine("Path where to find token: " + profileFolderProvider.SessionTokenPath);

            var hostProxy = new WindowsConnectionProvider(profileFolderProvider, string.Empty, BlankLogger,
                connectionManager, credentialManager);


            // Any exception raised here propagates through StartRestore to Main.
            var token = hostProxy.GetAuthenticationTokenFromDisk();

            System.Console.WriteLine("Token retrieved from Disk");
            return token;
        }

        /// <summary>
        /// Opens the configuration SQLite database at the profile's config path, with foreign-key
        /// support off and an empty password. The same connection details feed both the
        /// data-definition builder and the ConfigProvider, and tracing uses the Silent source.
        /// </summary>
        private static IConfig GetConfig(IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            var connStringDetails =
                new ConnectionStringDetails
                {
                    DataSource = profileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = ""
                };
            var database = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Silent);
            var dataDefinitionBuilder =
                new DataDefinitionBuilder(database, connStringDetails);

            return new ConfigProvider(database, dataDefinitionBuilder, connStringDetails);
        }

        /// <summary>
        /// The numbers match the values given to /Operation. Undefined numbers such as 2, 4 and 5
        /// still parse, but they fall to the default dispatch branch and fail as an invalid
        /// parameter.
        /// </summary>
        private enum Operation
        {
            None = 0,
            Backup = 1,
            Restore = 3,
            ChangeTreatment = 6,
            RunRetention = 7,
            RunWanRetention = 8,
            DeleteVm = 9,
        }
    }
}
