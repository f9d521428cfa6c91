/*
 * Serves three user-interface requests about VM backup settings and retention by calling the agent
 * service through a proxy connection, wrapping each outcome in a SimpleResponse with a JSON
 * payload. Each method opens a connection with the session's agent connection details and passes
 * the session token to each agent call. The agent calls run inside the connection callback, and
 * their results are captured in outer locals that are read after OpenConnection returns.
 * GetVmBackupSettings turns agent VM summaries into backup settings briefs.
 * SetRetentionNotificationSeen and HasDefaultRetentionDays both call RetentionNotificationFlag,
 * with false and true respectively, and the latter also weighs licenses and configured VM
 * retention. Exceptions are traced through logProvider and become a ServerException failure
 * response, so none leave these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Resources.Strings;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto;
using Newtonsoft.Json;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity,
        IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, 
        IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools,
        IUserInterfaceBackupLocations, IUserInterfaceBackupRetention,
        IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey,
        IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore,
        IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard,
        IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat,
        IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole,
        IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings,
        IUserInterfaceProfileMigration
    {
        #region Methods
        
        /// <summary>
        /// Returns the backup settings of the selected VMs as a JSON array of BackupSettingsBrief
        /// in the success payload. The agent's summary call decides success, and its failure is
        /// reported with that call's result code. Any exception, including one from opening the
        /// connection, is reported as ServerException under a separate error code.
        /// </summary>
        public SimpleResponse GetVmBackupSettings(List<ClusterVmIdentifierBrief> clusterVmIdentifiers )
        {
            try
            {
                IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> virtualMachineSummaries = new List<Contracts.Data.HostManagement.VirtualMachineSummary>();
                List<BackupSettingsBrief> vmBackupSettings = new List<BackupSettingsBrief>();
                // Stays empty when the caller passes null, so the agent is then asked with an
                // empty selection list rather than with null.
                var selectedVms = new List<ClusterVmIdentifier>();

                if( clusterVmIdentifiers != null )
                {
                    selectedVms = HostMapper.Map( clusterVmIdentifiers );
                }

                Contracts.Data.Services.ServiceReturn getVirtualMachineBySummaryResult = null;
                // The summary result and the out list are both written inside the callback, and
                // both are read only after OpenConnection returns.
                proxy.OpenConnection( Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                                                                                      {
                                                                                          getVirtualMachineBySummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, selectedVms, out virtualMachineSummaries );
                                                                                      } );

                // Only Success leads to mapping the summaries; any other ServiceReturnResult goes
                // to the failure branch.
                if( getVirtualMachineBySummaryResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success )
                {
                    // Each summary becomes one brief through
                    // VirtualMachineSummaryMapper.MapVmBackupSettings, in the agent's order; for
                    // example, three summaries give a three-element JSON array.
                    vmBackupSettings.AddRange( virtualMachineSummaries.Select( VirtualMachineSummaryMapper.MapVmBackupSettings ) );
     
                    return ResponseMapper.MapSuccess( JsonConvert.SerializeObject( vmBackupSettings ) );

                }

                else
                {

                    // The failure still carries a payload: vmBackupSettings is empty here, so it
                    // serializes to an empty JSON array. The agent's ServiceReturn is passed along
                    // with logProvider and the method name.
                    return ResponseMapper.MapFail( "ALTERR_USERINTERFACESERVICE_110", getVirtualMachineBySummaryResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject( vmBackupSettings ), logProvider, MethodBase.GetCurrentMethod().Name, getVirtualMachineBySummaryResult );
                }

            }
            catch( Exception e )
            {
                // The exception is traced here because the MapFail overload used below is given no
                // logger or service result.
                logProvider.Trace( MethodBase.GetCurrentMethod().Name, e );

                return ResponseMapper.MapFail( "ALTERR_USERINTERFACESERVICE_111", Contracts.Data.Services.ServiceReturnResult.ServerException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error );

            }
        } //end GetVmBackupSettings

        /// <summary>
        /// Calls RetentionNotificationFlag with false and discards both its out value and its
        /// ServiceReturn, so success is reported whenever no exception is thrown, with an empty
        /// string as payload.
        /// </summary>
        public SimpleResponse SetRetentionNotificationSeen()
        {
            try
            {
                proxy.OpenConnection( Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                                                                                      {
                                                                                          bool dismissed;
                                                                                          serviceProxy.RetentionNotificationFlag( Session.Instance.SessionToken, false, out dismissed );
                                                                                      } );
                
                return ResponseMapper.MapSuccess( string.Empty );
            }
            catch( Exception e )
            {
                logProvider.Trace( MethodBase.GetCurrentMethod().Name, e );

                // On an exception the payload is the JSON literal false rather than an empty
                // string.
                return ResponseMapper.MapFail( "ALTERR_USERINTERFACESERVICE_114", Contracts.Data.Services.ServiceReturnResult.ServerException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject( false ) );
            }

        } //end SetRetentionNotificationSeen

        /// <summary>
        /// Returns as JSON the retention day count that at least one configured VM uses, or -1. The
        /// count is 14, lowered to 0 when the licenses rule it out, and offsite selects
        /// SecondaryRetentionDays instead of RetentionDays. It returns -1 when no VM matches, when
        /// there are no configured VMs, or when the notification flag reports dismissed.
        /// </summary>
        public SimpleResponse HasDefaultRetentionDays( bool offsite )
        {

            Contracts.Data.Services.ServiceReturn serviceResponse;
            Contracts.Data.Services.ServiceReturn<List<LicenseDetails>> licenseServiceResponse;
            int defaultValue;
            bool dismissed;

            try
            {
                // These starting values are required because the compiler cannot see the callback
                // run before the reads after OpenConnection. They are also the outcome when the
                // callback skips its work, giving -1 with dismissed false.
                serviceResponse = null;
                licenseServiceResponse = null;
                dismissed = false;
                defaultValue = -1;

                proxy.OpenConnection( Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                                                                                      {
                                                                                          int retentionDaysAllowed;
                                                                                          
                                                                                          IEnumerable<VirtualMachineBase> configVms;
                                                                                          // configVms is used only after the result is
                                                                                          // checked, since the && below stops before Any()
                                                                                          // when the config call did not succeed.
                                                                                          serviceResponse = serviceProxy.ConfigGetVirtualMachines( Session.Instance.SessionToken, out configVms );
                                                                                          
                                                                                          //Check if removing default retention days is allowed
                                                                                          licenseServiceResponse = serviceProxy.GetLicenses( Session.Instance.SessionToken );
                                                                                          // With no configured VMs nothing else happens here:
                                                                                          // the flag call is skipped and serviceResponse keeps
                                                                                          // the config call's result.
                                                                                          if ( serviceResponse.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success && configVms.Any() )                                                                 
                                                                                          {
                                                                                              // 14 stands unless the license call succeeds and its
                                                                                              // data rules it out; a failed license call leaves 14
                                                                                              // in place.
                                                                                              retentionDaysAllowed = 14;
                                                                                              
                                                                                              if (licenseServiceResponse.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success )
                                                                                              {
                                                                                              
                                                                                                  if( licenseServiceResponse.ReturnData == null || !licenseServiceResponse.ReturnData.Any() )
                                                                                                  {
                                                                                                      // Having no licenses at all also rules the default
                                                                                                      // out.
                                                                                                      retentionDaysAllowed = 0;
                                                                                                  }
                                                                                                  // Not allowed when every license is a demo license or an expired trial license.
                                                                                                  else if( licenseServiceResponse.ReturnData.All( a => a.Edition == LicenseKeyEdition.Demo || a.Edition == LicenseKeyEdition.Trial && a.ExpiryDate < DateTime.UtcNow ) )
                                                                                                  {
                                                                                                      // In the check above && binds tighter than ||, so a
                                                                                                      // Demo license counts regardless of date, while a
                                                                                                      // Trial license counts only once its ExpiryDate is
                                                                                                      // before UtcNow. For example, one Demo and one
                                                                                                      // unexpired Trial leave the value at 14.
                                                                                                      retentionDaysAllowed = 0;
                                                                                                  }

                                                                                              }
                                                                                              
                                                                                              // The first VM whose relevant retention equals
                                                                                              // retentionDaysAllowed sets defaultValue and ends
                                                                                              // the loop. For example, with 14 allowed and VMs at
                                                                                              // 30 and 14 days, the second VM sets 14; with no VM
                                                                                              // at 14, the value stays -1.
                                                                                              foreach( var i in configVms )
                                                                                              {
                                                                                                  // In offsite mode this branch always continues or
                                                                                                  // breaks, so the RetentionDays comparison below is
                                                                                                  // never reached for offsite requests.
                                                                                                  if( offsite )
                                                                                                  {
                                                                                                      if( i.BackupSettings.SecondaryRetentionDays != retentionDaysAllowed )
                                                                                                      {
                                                                                                          continue;
                                                                                                      }

                                                                                                      defaultValue = retentionDaysAllowed;
                                                                                                      break;

                                                                                                  }
                                                                                                  
                                                                                                  if( i.BackupSettings.RetentionDays == retentionDaysAllowed )
                                                                                                  {
                                                                                                      defaultValue = retentionDaysAllowed;
                                                                                                      break;
                                                                                                  }

                                                                                              }
                                                                                          
                                                                                              // Runs whether or not a match was found, and
                                                                                              // overwrites serviceResponse, so from here on the
                                                                                              // failure check below reflects the flag call rather
                                                                                              // than the config call.
                                                                                              serviceResponse = serviceProxy.RetentionNotificationFlag( Session.Instance.SessionToken, true, out dismissed );

                                                                                          }
                                                                                      } );

                // Covers a failed config call or a failed flag call; the computed defaultValue is
                // discarded and the payload is an empty string.
                if( serviceResponse.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success )
                {
                    return ResponseMapper.MapFail( "ALTERR_USERINTERFACESERVICE_115", serviceResponse.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, serviceResponse );

                }

                // A dismissed flag takes precedence over any value found, so -1 is sent even when
                // defaultValue is 14 or 0.
                return ResponseMapper.MapSuccess( dismissed ? JsonConvert.SerializeObject( -1 ) : JsonConvert.SerializeObject( defaultValue ) );
            }
            catch( Exception e )
            {
                logProvider.Trace( MethodBase.GetCurrentMethod().Name, e );

                // As in SetRetentionNotificationSeen, the exception payload is JSON false rather
                // than a day count.
                return ResponseMapper.MapFail( "ALTERR_USERINTERFACESERVICE_116", Contracts.Data.Services.ServiceReturnResult.ServerException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject( false ) );
            }

        } //end HasDefaultRetentionDays

        #endregion Methods
    }
}
