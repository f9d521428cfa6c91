/*
 * Converts connection and status data between the monitoring-console contract types and the UI
 * service DTOs, using only stateless static methods. A ConnectionBrief becomes a CmcInstanceBrief.
 * Minify keeps only the label, version and connection details, and Unwrap rebuilds a full brief
 * from that, trimming the connection fields and leaving LastAttemptedConnect null. A brief can be
 * turned into AgentServiceConnectionDetails for the agent proxy, or joined with a live CmcInstance
 * result into a CmcInstanceSummaryBrief, with host, version and license data mapped along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;


using Lannoto.Contracts;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.CentralMonitoringConsole;


using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Helpers;

using cmcDtoTypes = Lannoto.Contracts.Data.CentralMonitoringConsole;
using Dto = Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class CentralMonitoringConsoleMapper
    {
        /// <summary>
        /// The server address doubles as the label, and SessionToken is not set. When
        /// lastAttemptedConnect is omitted, the current local time is stored, so the result always
        /// has a timestamp.
        /// </summary>
        public static CmcInstanceBrief Map(ConnectionBrief connectionBrief, String version=null, DateTime? lastAttemptedConnect=null)
        {
            return new CmcInstanceBrief
            {
                Label = connectionBrief.ServerAddress,
                Version = version, 
                ConnectionDetails = new CmcConnectionBrief
                {
                    Domain = connectionBrief.Domain,
                    Password = connectionBrief.Password,
                    ServerAddress = connectionBrief.ServerAddress,
                    ServerPort = connectionBrief.ServerPort,
                    Type = connectionBrief.Type,
                    UseIntegratedWindowsSecurity = connectionBrief.UseIntegratedWindowsSecurity,
                    Username = connectionBrief.Username
                },
                LastAttemptedConnect = lastAttemptedConnect.HasValue ? lastAttemptedConnect.Value : DateTime.Now
            };
        }
        
        

        /// <summary>
        /// The trims change the input's ConnectionDetails object in place, and the returned brief
        /// holds that same instance, so the minified object sees the trimmed values too. A null
        /// Domain becomes an empty string, while ServerAddress and Username are trimmed with no
        /// null check and must be non-null whenever details exist. For example, " host01 " becomes
        /// "host01". LastAttemptedConnect is always null here, so a later summary Map yields an
        /// empty LastUpdate.
        /// </summary>
        public static CmcInstanceBrief Unwrap(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            var ConDetails = minifiedCmcInstanceBrief.ConnectionDetails;
            // With no details there is nothing to trim, so the brief is returned with null
            // ConnectionDetails.
            if (ConDetails == null)
            {
                return new CmcInstanceBrief
                {
                    Label = minifiedCmcInstanceBrief.Label,
                    Version = minifiedCmcInstanceBrief.Version,
                    ConnectionDetails = ConDetails,
                    LastAttemptedConnect = null
                };
            }
            
            ConDetails.Domain = ((ConDetails.Domain == null) ? "" :ConDetails.Domain.Trim());
            ConDetails.ServerAddress = ConDetails.ServerAddress.Trim();
            ConDetails.Username = ConDetails.Username.Trim();
            
            return new CmcInstanceBrief
            {
                Label = minifiedCmcInstanceBrief.Label,
                Version = minifiedCmcInstanceBrief.Version,
                ConnectionDetails = ConDetails,
                LastAttemptedConnect = null
            };
        }
        /// <summary>
        /// Maps each element in order through the single-item Unwrap, so every item's details are
        /// trimmed in place as well.
        /// </summary>
        public static List<CmcInstanceBrief> Unwrap(List<MinifiedCmcInstanceBrief> minifiedCmcInstanceBriefs)
        {
            return minifiedCmcInstanceBriefs.Select(Unwrap).ToList();
        }





        /// <summary>
        /// Label and Version are copied, and ConnectionDetails is shared by reference, not copied.
        /// LastAttemptedConnect and Exclude are not carried over, so a Minify then Unwrap round
        /// trip loses them.
        /// </summary>
        public static MinifiedCmcInstanceBrief Minify(CmcInstanceBrief cmcInstanceBrief)
        {
            return new MinifiedCmcInstanceBrief
            {
               Label = cmcInstanceBrief.Label,
               Version = cmcInstanceBrief.Version,
               ConnectionDetails = cmcInstanceBrief.ConnectionDetails
            };
        }

        public static List<MinifiedCmcInstanceBrief> Minify(List<CmcInstanceBrief> cmcInstanceBriefs)
        {
            return cmcInstanceBriefs.Select(Minify).ToList();
        }







        /// <summary>
        /// ConnectionDetails must be non-null, which Unwrap does not guarantee. The numeric port is
        /// turned into text with the invariant culture so the string does not depend on the
        /// server's current culture.
        /// </summary>
        public static AgentServiceConnectionDetails Map(CmcInstanceBrief cmcInstanceBrief)
        {
            return new AgentServiceConnectionDetails
            {
                Domain = cmcInstanceBrief.ConnectionDetails.Domain,
                Password = cmcInstanceBrief.ConnectionDetails.Password,
                ServerAddress = cmcInstanceBrief.ConnectionDetails.ServerAddress,
                ServerPort = cmcInstanceBrief.ConnectionDetails.ServerPort.ToString(CultureInfo.InvariantCulture),
                SessionToken = cmcInstanceBrief.ConnectionDetails.SessionToken,
                UserName = cmcInstanceBrief.ConnectionDetails.Username,
                UseIntegratedWindowsSecurity = cmcInstanceBrief.ConnectionDetails.UseIntegratedWindowsSecurity,
            };
        }
        /// <summary>
        /// A null input gives a null result. Only Version is copied.
        /// </summary>
        public static CmcVersionDetailsBrief Map(cmcDtoTypes.VersionDetails versionDetails)
        {
            if (versionDetails != null)
            {
                return new CmcVersionDetailsBrief
                {

                    Version = versionDetails.Version,
                };
            }
            return null;
        }
        /// <summary>
        /// Enum fields are cast to int for the UI. Missing license details go through
        /// LicenseMapper.MapNull, and present ones are mapped with
        /// CannotUseLicenseKeyReason.NoReason. Each backup and offsite-copy time goes through
        /// Utilities.FormatDateTime with the same empty-string and false arguments.
        /// </summary>
        public static CmcHostBrief Map(cmcDtoTypes.CmcHost cmcHost)
        {
            return new CmcHostBrief
            {
                ID = cmcHost.ID,
                HostName = cmcHost.HostName,
                HostType = (int)cmcHost.HostType,
                HostLabel = cmcHost.HostLabel,
                HostAddress = cmcHost.HostAddress,
                FailedHostConnectionReason = (int)cmcHost.FailedHostConnectionReason,
                ClusterName = cmcHost.ClusterName,
                LicenseDetails = cmcHost.LicenseDetails == null ? LicenseMapper.MapNull() : LicenseMapper.Map(cmcHost.LicenseDetails, CannotUseLicenseKeyReason.NoReason),
                VersionDetails = Map(cmcHost.VersionDetails),
                BackupStatus = (int)cmcHost.BackupStatus,
                LastSuccessfulBackupTime = Utilities.FormatDateTime(cmcHost.LastSuccessfulBackupTime, "", false,false,false),
                LastBackupTime = Utilities.FormatDateTime(cmcHost.LastBackupTime, "",false,false,false),
                OffsiteCopyStatus = (int)cmcHost.OffsiteCopyStatus,
                LastSuccessfulOffsiteCopyTime = Utilities.FormatDateTime(cmcHost.LastSuccessfulOffsiteCopyTime, "",false, false, false),
                LastOffsiteCopyTime = Utilities.FormatDateTime(cmcHost.LastOffsiteCopyTime, "",false, false, false),
                ReconnectRequired = cmcHost.ReconnectRequired
            };
        }

        /// <summary>
        /// Stored values (label, connection details, last attempt, Exclude) are combined with live
        /// console values (statuses, hosts, version). cmcInstance.Hosts must be non-null, since
        /// Select is called on it. LastUpdate puts the day first and is formatted with the current
        /// culture's date and time separators.
        /// </summary>
        public static CmcInstanceSummaryBrief Map(CmcInstanceBrief cmcInstanceBrief, cmcDtoTypes.CmcInstance cmcInstance)
        {
            return new CmcInstanceSummaryBrief
            {
                Label = cmcInstanceBrief.Label,
                BackupLocationStatus = (int)cmcInstance.BackupLocationStatus,
                ConnectionStatus = (int) cmcInstance.ConnectionStatus,
                Hosts = cmcInstance.Hosts.Select(Map).ToList(),
                Version = cmcInstance.VersionDetails!=null? cmcInstance.VersionDetails.Version : null,
                ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
                LastUpdate = cmcInstanceBrief.LastAttemptedConnect.HasValue ? cmcInstanceBrief.LastAttemptedConnect.Value.ToString("dd/MM/yyyy HH:mm:ss") : "",
                Exclude = cmcInstanceBrief.Exclude
            };
        }

        /// <summary>
        /// Unlike Map, Hosts is left unset and Version comes from the stored brief rather than the
        /// console's version details.
        /// </summary>
        public static CmcInstanceSummaryBrief MapError(CmcInstanceBrief cmcInstanceBrief, cmcDtoTypes.CmcInstance cmcInstance)
        {
            return new CmcInstanceSummaryBrief
            {
                Label = cmcInstanceBrief.Label,
                BackupLocationStatus = (int)cmcInstance.BackupLocationStatus,
                ConnectionStatus = (int)cmcInstance.ConnectionStatus,
                Version = cmcInstanceBrief.Version,
                ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
                LastUpdate = cmcInstanceBrief.LastAttemptedConnect.HasValue ? cmcInstanceBrief.LastAttemptedConnect.Value.ToString("dd/MM/yyyy HH:mm:ss") : "",
                Exclude = cmcInstanceBrief.Exclude
            };
        }
    }
}
