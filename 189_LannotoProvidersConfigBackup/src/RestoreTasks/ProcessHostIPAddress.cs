/*
 * Repairs host addresses in the restored ConfigData database when the restore machine differs from
 * the backup machine. The task is skipped when SameHost is set. Otherwise it opens ConfigData
 * under the profile folder and walks a snapshot of all hosts. A host whose address is LOCALHOST
 * gets its label resolved by DNS to IPv4 addresses. A host whose label is a local IP address gets
 * its address set to LOCALHOST. Each change is mapped to a HostDei and updated, and one
 * SaveChanges at the end commits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Backup.RestoreTasks {
    public class ProcessHostIPAddress : IConfigBackupTask {

        public ProcessHostIPAddress() {
            Name = "ProcessHostIPAddress";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            //recast
            var restoreParameters = taskParams as ConfigRestoreParameters;
            // Any parameter object that is not ConfigRestoreParameters ends the task with an
            // ArgumentException.
            if (restoreParameters == null) {
                throw new ArgumentException("No parameters found");
            }

            //-----------------------------------------------

            if(restoreParameters.SameHost) {
                // On the same host the stored addresses stay valid, so the task returns before
                // opening any database.
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Restore host is the same as backup host, nothing to change");
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
                return;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Restore host is different than backup host, changing ip's");


            //if restored host is a different machine then ip addresses must be change

            //load config data from the profile folder on restore host
            var database = restoreParameters.Database;
            //need connection string

            var connectionStringDetails = new ConnectionStringDetails {
                DataSource = Paths.Combine(Paths.Combine(restoreParameters.ProfileFolderParent,
                    FileAndFolderNames.ProfileFolderConfigDataFolder), TaskParams.Constants.ConfigDataFileName),

                ForeignKeySupport = false,
                Password = ""
            };
            // For ProfileFolderParent P, the data source is
            // P\<ProfileFolderConfigDataFolder>\<ConfigDataFileName>, the restored copy rather
            // than the backup.
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Processing host ip's in ConfigData.dat in: " + connectionStringDetails.DataSource);


            //need config 
            var dataDefinitionBuilder = new DataDefinitionBuilder(database, connectionStringDetails);
            // The provider is built the same way as in AosConfigHelper, but on the restored
            // profile folder.
            var configProvider = new ConfigProvider(database, dataDefinitionBuilder, connectionStringDetails);

            try {
                using (var uow = configProvider.GetConfigUow(false)) {
                    // ToList takes the host list up front, so the loop runs over a fixed snapshot
                    // while Update calls are made.
                    var hosts = uow.Hosts.GetBase(false, true).ToList();
                    foreach (var host in hosts) {

                        // The ordinal case-insensitive match treats "localhost" and "LocalHost" as
                        // LOCALHOST.
                        if (string.Compare(host.HostAddress, "LOCALHOST", StringComparison.OrdinalIgnoreCase) == 0) {
                            //swap to ip of this machine

                            foreach (var ipAddress in Dns.GetHostAddresses(host.HostLabel)) {
                                if (IPAddress.Parse(ipAddress.ToString()).AddressFamily == AddressFamily.InterNetwork) {

                                    host.HostAddress = ipAddress.ToString();
                                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Updating " + host.HostLabel + " from localhost to ip: " + host.HostAddress);

                                    HostDei hostDei;
                                    // The mapping runs after HostAddress is set, so the new
                                    // address is what gets updated.
                                    MapHostToHostDei(host, out hostDei);

                                    uow.Hosts.Update(hostDei);
                                }
                            }

                        } else if (NetworkingUtilities.IsLocalIpAddress(host.HostLabel)) {
                            //swap to localhost
                            log.Trace(this, MethodInfo.GetCurrentMethod(), "Updating (local) " + host.HostLabel + " to localhost");
                            // This is the reverse case: a host labelled with one of this machine's
                            // own addresses is stored as LOCALHOST.
                            host.HostAddress = "LOCALHOST";

                            HostDei hostDei;
                            MapHostToHostDei(host, out hostDei);

                            uow.Hosts.Update(hostDei);
                        }

                    }

                    // All updates are committed together once the loop ends. If DNS resolution or
                    // an update throws, the catch below runs and this line is never reached.
                    uow.SaveChanges();
                }
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        /// <summary>
        /// Copies a host into a HostDei field by field. A null host throws ArgumentNullException.
        /// HostPorts is copied into a new list, so the HostDei does not share the host's list.
        /// </summary>
        private void MapHostToHostDei(HostBase host, out HostDei hostDei) {
            if (host == null) {
                throw new ArgumentNullException("host");
            }

            hostDei = new HostDei {
                Id = host.ID,
                HostName = host.HostName,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostPorts = new List<int>(host.HostPorts),
                HostType = host.HostType,
                AuthenticationToken = host.AuthenticationToken,
                ClusterId = host.ClusterId,
                AutoBackupAllVms = host.AutoBackupAllVms,
                HardwareId = host.HardwareId
            };
        }

        public string Name { get; set; }
    }
}
