/*
 * Decides whether a replication session, an add of replication data, or an attach may go ahead on
 * the target, and throws an exception whose message is an ALTERR_REPLICATIONALLOWED code when a
 * check fails. At construction it reads the Hyper-V VM configuration versions the local OS
 * supports and keeps them in a list that the later Windows 10 configuration version check reads.
 * The public check methods find the target OS in one of two ways: from the local agent, or, when
 * replication host details are given, from that host's Hyper-V or VMware environment provider.
 * They then compare source and target OS types by equality and by numeric enum ranges. Free space
 * is measured on a local location or a vSphere datastore, and an override file can turn a failed
 * space check into a pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostConnectionDetails = Lannoto.Vmb.SharedContracts.Data.Config.HostConnectionDetails;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
    /// <summary>
    /// Each public method returns normally on success and throws on the first failed rule, so
    /// callers treat an exception as a refusal. The only state kept across calls is the
    /// configuration version data built once in the constructor.
    /// </summary>
    public class ReplicationAllowedOperationsProvider : IReplicationAllowedOperationsProvider
    {
        /// <summary>
        /// Source of the environment, location-pool, profile-folder and logging dependencies used
        /// below.
        /// </summary>
        private readonly IOffsiteServerProviderFactory factory;
        /// <summary>
        /// Guards creation of the shared instance in GetInstance.
        /// </summary>
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Shared instance returned by GetInstance, built with the factory passed by the first call
        /// that finds it null.
        /// </summary>
        private static ReplicationAllowedOperationsProvider instance;
        /// <summary>
        /// Largest parsed version below 100, set in SetSupportedConfigurationVersions; it stays 0
        /// when that step fails.
        /// </summary>
        private decimal maxTargetSupportedConfigVersion;
        /// <summary>
        /// Configuration versions the local OS reports, converted to decimal. The constructor fills
        /// this once and it is only read afterwards; it is empty when the OS query fails.
        /// </summary>
        private List<decimal> supportedConfigVersions = new List<decimal>();

        /// <summary>
        /// A null factory throws ArgumentNullException before anything else runs. A failure while
        /// filling the version list is only logged, so construction itself does not fail on it.
        /// </summary>
        public ReplicationAllowedOperationsProvider(IOffsiteServerProviderFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            this.factory = factory;
            SetSupportedConfigurationVersions(factory.ReplicationLogger);
        }

        /// <summary>
        /// Uses double-checked locking: the outer null test skips the lock once the instance
        /// exists, and the inner test stops two threads that both passed the outer test from
        /// building two instances. The factory argument is used only by the call that creates the
        /// instance; later calls get the same instance whatever factory they pass.
        /// </summary>
        public static ReplicationAllowedOperationsProvider GetInstance(IOffsiteServerProviderFactory factory)
        {
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new ReplicationAllowedOperationsProvider(factory);
                    }
                }
            }

            return instance;
        }

        private void SetSupportedConfigurationVersions(ILogProvider logger)
        {
            try
            {
                var vmConfigVersions = Lannoto.Providers.HyperV.VirtualMachineSettings.GetHyperVSupportedVmConfigVersions();
                var versionsString = string.Join(",", vmConfigVersions);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "OS supported configuration versions " + versionsString);

                foreach (var vmConfigVersion in vmConfigVersions)
                {
                    try
                    {
                        // Parsed with the invariant culture, so a value such as "8.0" becomes 8.0m
                        // whatever the machine's decimal separator. An entry that fails to convert
                        // is dropped by the empty catch, and the remaining entries are still kept.
                        this.supportedConfigVersions.Add(Convert.ToDecimal(vmConfigVersion, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                    }
                }

                var convertedVersionsString = string.Join<decimal>(",", this.supportedConfigVersions);
                logger.Trace(this, MethodBase.GetCurrentMethod(),
                             "Converted supported configuration versions " + convertedVersionsString);

                // Only values below 100 count toward the maximum. If none remain, Max throws
                // InvalidOperationException, the outer catch logs a warning, and the maximum stays
                // 0 while the list keeps whatever was parsed.
                this.maxTargetSupportedConfigVersion =
                    this.supportedConfigVersions.Where(x => x < 100).Max();
                logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Max supported configuration version detected {0}",
                                                                                this.maxTargetSupportedConfigVersion));
            }
            catch (Exception ex)
            {
                // Any failure here, including the OS query itself, is only logged as a warning.
                // With an empty list, PerformConfigurationVersionChecks later rejects every
                // Windows 10 host.
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    "Unable to get supported configuration versions", ex);
            }
        }

        /// <summary>
        /// Overload without host details, so the target OS is taken from the local agent
        /// environment.
        /// </summary>
        public void PerformStartSessionChecks(StartReplicationSessionDetails sessionDetails, BackupLocation backupLocation, ILogProvider logger)
        {
            PerformStartSessionChecks(sessionDetails, backupLocation, logger, null);
        }

        public void PerformStartSessionChecks(StartReplicationSessionDetails sessionDetails, BackupLocation backupLocation, ILogProvider logger, ReplicationHostDetails replicationHost)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            // Only sessions opened in Add mode are checked; any other open mode returns without
            // running a single rule.
            if (sessionDetails.ReplicationOpenMode == ReplicationOpenMode.Add)
            {
                logger.Trace(this, currentMethod, "Start session checks are staring:");

                // The target is passed as Unknown, so only the source OS decides this rule. A
                // 2008R2 or vSphere 5.0/5.1 source is refused before the target OS is even
                // queried.
                if (this.HostsVersionsNotSupported(sessionDetails.HostOperatingSystemType, HostOperatingSystemType.Unknown,
                                                   logger))
                {
                    logger.Trace(this, currentMethod,
                                 String.Format("Host OS Type is: {0}", sessionDetails.HostOperatingSystemType));
                    // The message is the code followed by a phrase chosen by host type. The
                    // vSphere phrase is used only when host details are present and the host is
                    // VMware; otherwise the Windows Server 2008R2 phrase is used.
                    var ex =
                        new Exception("ALTERR_REPLICATIONALLOWED_001|^|" +
                                      (replicationHost != null &&
                                       replicationHost.Host.HostType == HostType.VmWare
                                           ? "VSphere 5.0 and 5.1 are"
                                           : "Windows Server 2008R2 is"));
                    logger.Trace(this, currentMethod, (replicationHost != null &&
                                                      replicationHost.Host.HostType == HostType.VmWare
                                                          ? "vsphere 5.0 and 5.1 are not supported "
                                                          : "2008R2 is not supported "), ex);
                    throw ex;
                }

                HostOperatingSystemType currentOSType;

                // Without host details the agent's own OS is the target. With them, the OS is
                // asked of the Hyper-V (local or remote) or VMware provider for that host.
                if (replicationHost == null)
                {
                    currentOSType = this.factory.AgentEnvironmentProvider.GetOperatingSystem();
                }
                else
                {
                    currentOSType = GetHostOperatingSystem(replicationHost.Host, logger);
                }

                var sourceOSType = sessionDetails.HostOperatingSystemType;

                logger.Trace(this, currentMethod, String.Format("Source OS Type is: {0}", sourceOSType));
                logger.Trace(this, currentMethod, String.Format("Target OS Type is: {0}", currentOSType));

                // The order decides which code is raised: a source/target mismatch yields 002 even
                // when the target OS would also be unsupported and yield 003.
                if (!CheckSourceOSAndTargetOSMatching(sourceOSType, currentOSType))
                {
                    logger.Trace(this, currentMethod, "An error occurred while performing start session checks");
                    logger.Trace(this, currentMethod, "The source OS and the target OS are not matching");

                    var ex = new Exception("ALTERR_REPLICATIONALLOWED_002");
                    logger.Trace(this, currentMethod, "Os relationship is not supported", ex);
                    throw ex;
                }

                if (!CheckTargetOSReplicationSupported(currentOSType))
                {
                    logger.Trace(this, currentMethod, "An error occurred while performing start session checks");

                    var ex = new Exception("ALTERR_REPLICATIONALLOWED_003");
                    logger.Trace(this, currentMethod, "The target OS is not supported", ex);
                    throw ex;
                }


                // Checked last, so a network location is reported only after all the OS rules
                // pass.
                if (backupLocation is NetworkBackupLocation)
                {
                    // scenario 31 we do not support a network location
                    logger.Trace(this, currentMethod, "An error occurred while performing start session checks");

                    var ex = new Exception("ALTERR_REPLICATIONALLOWED_004");
                    logger.Trace(this, currentMethod, "The target location cannot be a network location", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// True when the target falls in either the Hyper-V range or the VMware range.
        /// </summary>
        private bool CheckTargetOSReplicationSupported(HostOperatingSystemType targetOSType)
        {
            return CheckTargetHypervOSReplicationSupported(targetOSType) ||
                   CheckTargetVmwareOSReplicationSupported(targetOSType);
        }

        private bool CheckTargetHypervOSReplicationSupported(HostOperatingSystemType targetOSType)
        {
            // Range test on the enum's numeric values, so it depends on the declaration order of
            // HostOperatingSystemType. Every member declared from WindowsServer2012R2 through
            // Windows10 inclusive passes.
            if (targetOSType < HostOperatingSystemType.WindowsServer2012R2 ||
                targetOSType > HostOperatingSystemType.Windows10)
            {
                //not Server 2012R2, Server 2012R2 Core, Windows 8.1 and Windows 10
                return false;
            }

            return true;
        }

        private bool CheckTargetVmwareOSReplicationSupported(HostOperatingSystemType targetOSType)
        {
            // The same inclusive numeric-range test as the Hyper-V case, from VSphere55 through
            // VSphere67.
            if (targetOSType < HostOperatingSystemType.VSphere55 || targetOSType > HostOperatingSystemType.VSphere67)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Milestone adds run the location preparation and free-space checks first, which can throw
        /// 005, 006 or 009. The configuration version check runs for every add, milestone or not,
        /// and its failure is reported as 010.
        /// </summary>
        public void PerformPreAddVersionChecks(ReplicationFileDescriptor[] fileDescriptors, BackupLocation location,
                                               HostOperatingSystemType hostOperatingSystemType, string vmConfigurationVersion,
                                               decimal maxVmConfigVersion, bool milestone, ILogProvider logger, ReplicationHostDetails replicationHost = null)
        {
            if (milestone)
            {
                PerformMilestonePreAddVesionChecks(fileDescriptors, location, logger, replicationHost);
            }

            if (!PerformConfigurationVersionChecks(hostOperatingSystemType, vmConfigurationVersion,
                                                   maxVmConfigVersion, logger))
            {
                throw new Exception("ALTERR_REPLICATIONALLOWED_010");
            }
        }

        /// <summary>
        /// The location is prepared before space is measured. A preparation failure is wrapped as
        /// 005, with the original exception kept as the inner exception.
        /// </summary>
        private void PerformMilestonePreAddVesionChecks(ReplicationFileDescriptor[] fileDescriptors, BackupLocation location, ILogProvider logger, ReplicationHostDetails replicationHost = null)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, currentMethod, "Starting pre-add version checks");

            try
            {
                this.factory.BackupLocationPoolManager.PrepareBackupLocation(location);
            }
            catch (Exception ex)
            {
                logger.Trace(this, currentMethod, "An error occurred while performing pre-add version checks due to failed prepare location.", ex);
                throw new Exception("ALTERR_REPLICATIONALLOWED_005", ex);
            }

            long sizeRequired = 0;

            // VMware is chosen only when host details are present and the host is VMware. A null
            // host means the local location path is checked instead.
            bool isVmware = replicationHost != null && replicationHost.Host.HostType == HostType.VmWare;

            foreach (var fd in fileDescriptors)
            {
                long currentSize;

                // For VMware full copies the whole file size counts; otherwise only changed bytes
                // count, found by summing the Value of each change range. Example: a VMware full
                // copy of 10 GB plus a file with ranges of 1 MB and 2 MB needs 10 GB + 3 MB. On
                // Hyper-V, both files would count only their range values.
                if (fd.IsFullCopy && isVmware)
                {
                    currentSize = fd.Size;
                }
                else
                {
                    currentSize = fd.ChangeRanges.Sum(x => x.Value);
                }

                sizeRequired += currentSize;
            }

            // Both branches raise the same 006 code; only the trace text tells a datastore
            // shortfall from a local one.
            if (isVmware)
            {
                if (!this.PerfromDatastoreFreeSpaceCheck(replicationHost, sizeRequired, logger))
                {

                    var ex = new Exception("ALTERR_REPLICATIONALLOWED_006");
                    logger.Trace(this, currentMethod, "An error occurred while performing pre-add version checks. The destination datastore does not have enough free space.", ex);
                    throw ex;
                }
            }
            else
            {
                if (!this.CheckFreeSpace(location, sizeRequired, logger))
                {

                    var ex = new Exception("ALTERR_REPLICATIONALLOWED_006");
                    logger.Trace(this, currentMethod, "An error occurred while performing pre-add version checks. The destination does not have enough free space.", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Asks the vSphere provider for free space on the named datastore of the host rebuilt by
        /// ToConfigHost. It then applies the same comparison and override-file rule as for a local
        /// location.
        /// </summary>
        bool PerfromDatastoreFreeSpaceCheck(ReplicationHostDetails replicationHost, long sizeRequired, ILogProvider logger)
        {
            logger.Trace(null, MethodBase.GetCurrentMethod(), "Getting free space on datastore");

            var host = this.ToConfigHost(replicationHost.Host);
            var freePhysicalSpaceAvailable =
                (long)this.factory.GetVSphereEnvironmentProvider.GetDatastoreFreeSpace(host, replicationHost.DatastoreName);

            return this.CheckFreeSpace((ulong)freePhysicalSpaceAvailable, sizeRequired, logger);
        }


        /// <summary>
        /// Only a Windows 10 host is checked; every other OS type returns true at once. For Windows
        /// 10 the VM version must parse, appear in the OS-supported list, and not exceed
        /// maxVmConfigVersion. Example: with supported versions {5.0, 8.0, 9.0} and a maximum of
        /// 8.0, "8.0" passes, "9.0" fails on the maximum, and "7.5" fails as unsupported.
        /// </summary>
        private bool PerformConfigurationVersionChecks(HostOperatingSystemType hostOsType, string vmConfigurationVersion,
                                                       decimal maxVmConfigVersion, ILogProvider logger)
        {
            if (hostOsType == HostOperatingSystemType.Windows10)
            {
                try
                {
                    // Vms built on remote GuestOs have configuration versions that only match to same GuestOs (Windows 8.1, windows 10, etc). 
                    // Versions on Windows 8 on a Windows 10 are not compatible and vice versa
                    // This problem does not exist in Hyper-V 2012R2 in which is possible to export and import a Windows 8 vm on Windows 8.1
                    var targetConfigurationVersion = Convert.ToDecimal(vmConfigurationVersion, CultureInfo.InvariantCulture);

                    // An empty list means the constructor could not read versions, so nothing can
                    // be confirmed and the check fails.
                    if (!this.supportedConfigVersions.Any())
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "No supported config versions to check against");
                        return false;
                    }

                    if (this.supportedConfigVersions.Contains(targetConfigurationVersion))
                    {
                        if (targetConfigurationVersion > maxVmConfigVersion)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), 
                                         string.Format("Max replication supported config version {0}"+
                                         " while vm version is: {1}", maxVmConfigVersion, vmConfigurationVersion));
                            return false;
                        }
                    }
                    else
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Configuration version " + vmConfigurationVersion +
                                                                          " is not supported on current environment");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // A version string that does not parse lands here and fails the check instead
                    // of throwing.
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed configuration version check", ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The target OS is resolved as in PerformStartSessionChecks. Here both the attached VM's
        /// host OS and the target OS are tested against the refused versions (007) before the
        /// matching rule (008) runs.
        /// </summary>
        public void PerformPreAttachChecks(HostOperatingSystemType attachVmOsType, ILogProvider logger, ReplicationHostDetails replicationHost = null)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, currentMethod, "Starting pre-attach checks");

            HostOperatingSystemType currentOSType;

            if (replicationHost == null)
            {
                currentOSType = this.factory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            else
            {
                currentOSType = GetHostOperatingSystem(replicationHost.Host, logger);
            }

            var attachVmType = attachVmOsType;

            logger.Trace(this, currentMethod, string.Format("Current OS Type is: {0}", currentOSType));
            logger.Trace(this, currentMethod, string.Format("Host OS Type of the vm being attached is: {0}", attachVmType));

            if (HostsVersionsNotSupported(attachVmType, currentOSType, logger))
            {
                var ex = new Exception("ALTERR_REPLICATIONALLOWED_007");
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while performing pre-attach version checks", ex);
                throw ex;
            }

            if (!CheckSourceOSAndTargetOSMatching(attachVmType, currentOSType))
            {
                var ex = new Exception("ALTERR_REPLICATIONALLOWED_008");
                logger.Trace(this, currentMethod, "An error occurred while performing pre-attach version checks", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike PerformPreAttachChecks, this uses the OS type stored on the host details rather
        /// than querying the host. Whether the Windows 10 rule applies therefore follows that
        /// stored value.
        /// </summary>
        public void PerformAttachConfigurationVersionChecks(string vmConfigurationVersion,
                                                            decimal maxVmConfigVersion, ILogProvider logger,
                                                            ReplicationHostDetails replicationHost)
        {
            HostOperatingSystemType currentOSType;

            if (replicationHost == null)
            {
                currentOSType = this.factory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            else
            {
                currentOSType = replicationHost.Host.HostOperatingSystemType;
            }

            if (!PerformConfigurationVersionChecks(currentOSType, vmConfigurationVersion, maxVmConfigVersion, logger))
            {
                throw new Exception("ALTERR_REPLICATIONALLOWED_011");
            }
        }

        /// <summary>
        /// The pair matches if either the Hyper-V rule or the VMware rule accepts it.
        /// </summary>
        private bool CheckSourceOSAndTargetOSMatching(HostOperatingSystemType sourceOSType,
                                                      HostOperatingSystemType targetOSType)
        {
            return CheckHypervSourceOSAndTargetOSMatching(sourceOSType, targetOSType) ||
                   CheckVmwareSourceOSAndTargetOSMatching(sourceOSType, targetOSType);
        }

        private bool CheckHypervSourceOSAndTargetOSMatching(HostOperatingSystemType sourceOSType,
                                                            HostOperatingSystemType targetOSType)
        {
            // && binds tighter than ||, so this reads: same type, or a 2012R2 source going to a
            // 2012R2 or 2012R2 Core target. The relation is one-way: 2012R2 to Core is accepted,
            // but Core to 2012R2 is not.
            return sourceOSType.Equals(targetOSType) ||
                   sourceOSType.Equals(HostOperatingSystemType.WindowsServer2012R2) &&
                   (targetOSType.Equals(HostOperatingSystemType.WindowsServer2012R2) ||
                    targetOSType.Equals(HostOperatingSystemType.WindowsServer2012R2Core));
        }

        private bool CheckVmwareSourceOSAndTargetOSMatching(HostOperatingSystemType sourceOSType,
                                                            HostOperatingSystemType targetOSType)
        {
            // VMware pairs must match exactly.
            return sourceOSType.Equals(targetOSType);
        }

        /// <summary>
        /// True when either side is a refused version. Callers pass Unknown for a side they do not
        /// want tested, because Unknown equals none of the refused values.
        /// </summary>
        private bool HostsVersionsNotSupported(HostOperatingSystemType sourceOSType, HostOperatingSystemType targetOSType, ILogProvider logger)
        {
            return HypervVersionsNotSupported(sourceOSType, targetOSType, logger) ||
                   VmwareVersionsNotSupported(sourceOSType, targetOSType, logger);
        }

        private bool HypervVersionsNotSupported(HostOperatingSystemType sourceOSType, HostOperatingSystemType targetOSType, ILogProvider logger)
        {
            // Refused if Windows Server 2008R2 appears on either side.
            return (sourceOSType.Equals(HostOperatingSystemType.WindowsServer2008R2) ||
                   targetOSType.Equals(HostOperatingSystemType.WindowsServer2008R2));
        }

        private bool VmwareVersionsNotSupported(HostOperatingSystemType sourceOSType, HostOperatingSystemType targetOSType, ILogProvider logger)
        {
            // Refused if vSphere 5.0 or 5.1 appears on either side.
            return (sourceOSType == HostOperatingSystemType.VSphere50 || sourceOSType == HostOperatingSystemType.VSphere51 ||
                    targetOSType == HostOperatingSystemType.VSphere50 || targetOSType == HostOperatingSystemType.VSphere51);
        }

        private bool CheckFreeSpace(BackupLocation location, long sizeRequired, ILogProvider logger)
        {
            // The location's string form is used as the drive or network path for the free-space
            // query.
            string driveOrNetworkPath = location.ToString();

            ulong freeSpace = GetFreeSpace(driveOrNetworkPath, logger);

            return this.CheckFreeSpace(freeSpace, sizeRequired, logger);
        }

        private bool CheckFreeSpace(ulong freePhysicalSpaceAvailable, long sizeRequired, ILogProvider logger)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, currentMethod, "Starting a check for free space");
            logger.Trace(this, currentMethod, "Size Required: " + sizeRequired.ToString());
            logger.Trace(this, currentMethod, "Free physical: " + freePhysicalSpaceAvailable.ToString());

            // The comparison is done in ulong. When space is short, the existence of the override
            // file under the profile override folder turns the failure into success.
            if (freePhysicalSpaceAvailable < (ulong)sizeRequired)
            {
                bool overrideSpaceCheck =
                    FileOp.Exists(Paths.Combine(this.factory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile));
                if (overrideSpaceCheck)
                {
                    logger.Trace(this, currentMethod, "Skipping free space check due to override file");
                    return true;
                }

                var sizeRequestedString = StringUtilities.ConvertToSizeString(sizeRequired);
                // The checked conversion throws OverflowException instead of wrapping if the free
                // value exceeds long.MaxValue. It only runs on the shortfall path, where free
                // space is below the required size.
                var sizeFreeString = StringUtilities.ConvertToSizeString(checked((long)freePhysicalSpaceAvailable));

                logger.Trace(this, currentMethod, "Not Enough space: " + sizeRequestedString + " / " + sizeFreeString);

                return false;
            }

            return true;
        }

        private ulong GetFreeSpace(string location, ILogProvider logger)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                logger.Trace(this, currentMethod, "Getting free space from the backup location");
                return FreeSpace.GetFreeSpace(location);
            }
            catch (Exception ex)
            {
                // Only a not-ready device error, as found by FindWinError in the exception,
                // becomes code 009 with the original as inner exception. Any other failure is
                // rethrown unchanged.
                if (OperationHelpers.FindWinError(ex, Win32ErrorCode.ERROR_NOT_READY) == null)
                {
                    throw;
                }
                else
                {
                    logger.Trace(this, currentMethod, "Was unable to get free space");
                    throw new Exception("ALTERR_REPLICATIONALLOWED_009", ex);
                }
            }
        }

        /// <summary>
        /// Builds a config Host from the replication host so the environment providers can be
        /// called with it.
        /// </summary>
        private Host ToConfigHost(ReplicationHost replicationHost)
        {
            var baseHost = new Host
            {
                ID = replicationHost.Id,
                HostName = replicationHost.HostName,
                HostLabel = replicationHost.HostLabel,
                HostType = replicationHost.HostType,
                HostAddress = replicationHost.HostAddress,
                HostPorts = replicationHost.HostPorts,
                ClusterId = replicationHost.ClusterFk,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType
            };

            baseHost.UseManagementServerConnection = replicationHost.UseManagementServerConnection;

            var host = baseHost;

            // A VMware host reached through a management server gets only management-server
            // connection details. Every other host gets the same address, ports and credential as
            // both its management-server and hypervisor details.
            if (replicationHost.HostType == HostType.VmWare && replicationHost.UseManagementServerConnection)
            {
                host.UseManagementServerConnection = true;
                host.ManagementServerConnectionDetails = this.CreateNewHostConnectionDetails(replicationHost);
            }
            else
            {
                host.ManagementServerConnectionDetails = this.CreateNewHostConnectionDetails(replicationHost);
                host.HypervisorConnectionDetails = this.CreateNewHostConnectionDetails(replicationHost);
            }

            return host;
        }

        /// <summary>
        /// Each call returns a new details object, so the two entries set by ToConfigHost are
        /// separate instances holding equal values.
        /// </summary>
        private HostConnectionDetails CreateNewHostConnectionDetails(ReplicationHost replicationHost)
        {
            return new HostConnectionDetails
            {
                Credentials = (UserAccountCredential)replicationHost.Credential,
                HostAddress = replicationHost.HostAddress,
                HostPorts = replicationHost.HostPorts
            };
        }

        /// <summary>
        /// Hyper-V hosts are queried through the local provider when the host is the local machine,
        /// and through the remote provider otherwise. VMware hosts go through their host provider.
        /// Any other host type yields Unknown without querying anything.
        /// </summary>
        private HostOperatingSystemType GetHostOperatingSystem(ReplicationHost replicationHost, ILogProvider logProvider)
        {
            var host = ToConfigHost(replicationHost);

            if (host.HostType == HostType.HyperV)
            {
                if (host.IsLocalHost())
                {
                    return factory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host);
                }
                return factory.GetHyperVRemoteEnvironmentProvider(logProvider).GetOperatingSystem(host);
            }
            if (host.HostType == HostType.VmWare)
            {
                return factory.GetVmwareHostEnvironmentProvider(logProvider).GetOperatingSystem(host);
            }

            return HostOperatingSystemType.Unknown;
        }
    }
}
