/*
 * Exposes host-environment queries and actions (shares, drives, backup locations, files, folders,
 * automount, snapshot merge state) as session-checked service calls on the sub agent's partial
 * service class. Every method follows the same path: set its out values to defaults, verify the
 * session token, delegate the real work to hypervHostEnvironmentProvider, and turn the outcome
 * into a SubAgentServiceReturn through Response.Map. A failed token check returns
 * AuthenticationFailure without calling the provider. Any exception is logged under the calling
 * method's name and returned as an Exception result whose message is an error code and whose inner
 * exception is the original. No state is shared between calls beyond the provider field and the
 * token check.
 */
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Mappers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.LocationManagement;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService : ISubAgentService, ISubAgentConnectionManagement, ISubAgentControllerOperations,
        ISubAgentSnapshotOperations, ISubAgentHostEnvironmentOperations, ISubAgentRestoreOperations,
        ISubAgentItemLevelRestore, ISubAgentExchangeItemLevelRestore, ISubAgentMaintenance, ISubAgentErrorReport
    {
        /// <summary>
        /// Returns the share names reported by the provider for the given host; the dictionary's
        /// contents and keys come entirely from the provider.
        /// </summary>
        public SubAgentServiceReturn GetShareNames(string sessionToken, Host host, out Dictionary<string, string> shareNames)
        {
            // C# requires out parameters to be assigned on every return path, so the default is
            // set before any check; callers see null here after an authentication failure or an
            // exception.
            shareNames = null;

            // The token check sits inside the try, so an exception thrown while verifying is also
            // caught and reported as an Exception result rather than escaping the service call.
            try
            {
                // The token is checked before the provider is touched; on failure the method
                // returns at once with an AuthenticationFailure result carrying a code-only
                // exception and no inner exception.
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_122"));

                shareNames = hypervHostEnvironmentProvider.GetShareNames(host);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                // MethodBase.GetCurrentMethod().Name resolves at run time to the enclosing
                // method's name, here GetShareNames, so the same log line can be copied between
                // methods and still name the right entry point.
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                // The original exception is kept as InnerException while the outer message is only
                // the error code, so the caller gets a stable code and the details stay available.
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_039", exc));
            }
        }

        /// <summary>
        /// Reports whether the given local backup location is currently shared on the host, as
        /// decided by the provider.
        /// </summary>
        public SubAgentServiceReturn IsDriveShared(string sessionToken, Host host, LocalBackupLocation location,
            out bool shared)
        {
            // False is both the default and a valid answer, so a caller must check the returned
            // result before trusting this value.
            shared = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_123"));

                shared = hypervHostEnvironmentProvider.IsLocalBackupLocationShared(host, location);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_040", exc));
            }
        }

        /// <summary>
        /// Shares a local backup location on the host only when the provider says it is not shared
        /// yet, so calling it again for an already shared location does nothing beyond the check.
        /// </summary>
        public SubAgentServiceReturn ShareDriveIfNecessary(string sessionToken, Host host, LocalBackupLocation location,
                          string shareName, string shareDescription, string username, string password, string ipAddress,
                          bool isPrimary, bool isRestore, out LocalBackupLocation updatedLocation)
        {
            // The out value is set to the incoming location and is not reassigned later in this
            // method, so callers get back the same reference they passed on every path.
            updatedLocation = location;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_124"));

                // Checking first and sharing second keeps repeated calls from asking the provider
                // to share a location twice; the check and the share are two separate provider
                // calls.
                bool alreadyShared = hypervHostEnvironmentProvider.IsLocalBackupLocationShared(host, location);
                if (!alreadyShared)
                {
                    // Credentials, IP address and the primary and restore flags go straight to the
                    // provider; how they are used to create the share is decided there.
                    hypervHostEnvironmentProvider.ShareLocalBackupLocation(host, location, username, password, ipAddress,
                                   isPrimary, isRestore);
                }

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_041", exc));
            }
        }

        /// <summary>
        /// Removes a share identified only by its name, unlike DeleteDriveShare, which identifies
        /// the share through a backup location.
        /// </summary>
        public SubAgentServiceReturn DeleteShare(string sessionToken, Host host, string shareName)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_125"));

                hypervHostEnvironmentProvider.DeleteShare(host, shareName);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_042", exc));
            }
        }

        /// <summary>
        /// Removes the share that belongs to a local backup location; which share that is gets
        /// resolved by the provider from the location.
        /// </summary>
        public SubAgentServiceReturn DeleteDriveShare(string sessionToken, Host host, LocalBackupLocation location)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_126"));

                hypervHostEnvironmentProvider.DeleteDriveShare(host, location);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_043", exc));
            }
        }

        /// <summary>
        /// Lists the host's local backup locations as returned by the provider's
        /// GetLocalLocationList.
        /// </summary>
        public SubAgentServiceReturn GetDriveList(string sessionToken, Host host,
            out List<LocalBackupLocation> drives, bool ignoreHiddenOrSystem = true)
        {
            // Null, not an empty list, is what callers receive when authentication fails or the
            // provider throws.
            drives = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_127"));

                drives = hypervHostEnvironmentProvider.GetLocalLocationList(host);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_044", exc));
            }
        }

        /// <summary>
        /// Fetches the status of one local backup location on the host.
        /// </summary>
        public SubAgentServiceReturn GetDriveStatus(string sessionToken, Host host,
            LocalBackupLocation localBackupLocation, out LocalLocationStatus driveStatus)
        {
            // Left null on failure, so callers must check the result before reading driveStatus.
            driveStatus = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_128"));

                driveStatus = hypervHostEnvironmentProvider.GetLocalLocationStatus(host, localBackupLocation);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_045", exc));
            }
        }

        /// <summary>
        /// Fetches the status of a network backup location as seen from the host.
        /// </summary>
        public SubAgentServiceReturn GetNetworkLocationStatus(string sessionToken, Host host,
             NetworkBackupLocation networkLocation,
            out NetworkLocationStatus networkLocationStatus)
        {
            // Unlike the drive status, this default is a new empty object, so on failure callers
            // get a non-null status whose fields hold their defaults.
            networkLocationStatus = new NetworkLocationStatus();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_129"));

                networkLocationStatus = hypervHostEnvironmentProvider.GetNetworkLocationStatus(host, networkLocation);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_046", exc));
            }
        }

        /// <summary>
        /// Fetches the status of a server backup location, following the same pattern as the
        /// network location status.
        /// </summary>
        public SubAgentServiceReturn GetServerLocationStatus(string sessionToken, Host host,
            ServerBackupLocation serverLocation,
            out ServerLocationStatus serverLocationStatus)
        {
            // A fresh empty status is the value returned on authentication failure or exception,
            // never null.
            serverLocationStatus = new ServerLocationStatus();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_130"));

                serverLocationStatus = hypervHostEnvironmentProvider.GetServerLocationStatus(host, serverLocation);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_047", exc));
            }
        }

        /// <summary>
        /// Has no out value: Success means only that the provider's test returned without throwing,
        /// and any failure of the test surfaces as an Exception result.
        /// </summary>
        public SubAgentServiceReturn TestNetworkLocationConnection(string sessionToken, Host host,
            NetworkBackupLocation networkBackupLocation)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_131"));

                // The provider signals a failed connection test by throwing; the catch below turns
                // that into the result code.
                hypervHostEnvironmentProvider.TestNetworkLocationConnection(host, networkBackupLocation);
                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_048", exc));
            }
        }

        /// <summary>
        /// Same pattern as TestNetworkLocationConnection, for a server backup location.
        /// </summary>
        public SubAgentServiceReturn TestServerLocationConnection(string sessionToken, Host host,
            ServerBackupLocation serverBackupLocation)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_132"));

                // As with the network test, only an exception from the provider can make this call
                // report failure.
                hypervHostEnvironmentProvider.TestServerLocationConnection(host, serverBackupLocation);
                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_049", exc));
            }
        }

        /// <summary>
        /// Reads the host's automount setting through the provider.
        /// </summary>
        public SubAgentServiceReturn CheckAutomountStatus(string sessionToken, Host host, out AutomountStatus status)
        {
            // Disabled is returned on failure as well, so it cannot by itself be told apart from a
            // host where automount is really disabled.
            status = AutomountStatus.Disabled;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_133"));

                status = hypervHostEnvironmentProvider.CheckAutomountStatus(host);
                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_050", exc));
            }
        }

        /// <summary>
        /// Asks the provider whether snapshot merging has finished for the given virtual machine on
        /// the host.
        /// </summary>
        public SubAgentServiceReturn CheckSnapshotMergeStatus(string sessionToken, Host host,
            VirtualMachine virtualMachine, out bool merged)
        {
            // False on failure, which reads the same as "not merged yet"; callers polling this
            // should also check the result code.
            merged = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_134"));

                merged = hypervHostEnvironmentProvider.CheckSnapshotMergeStatus(host, virtualMachine);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_051", exc));
            }
        }

        /// <summary>
        /// Asks the provider whether incremental backup is enabled for the given virtual machine.
        /// </summary>
        public SubAgentServiceReturn IsIncrementalBackupEnabled(string sessionToken, Host host,
            VirtualMachine virtualMachine, out bool enabled)
        {
            // Defaults to false, so an authentication failure or exception looks like "disabled"
            // unless the result is checked.
            enabled = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_135"));

                enabled = hypervHostEnvironmentProvider.IsIncrementalBackupEnabled(host, virtualMachine);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_052", exc));
            }
        }

        /// <summary>
        /// Asks the provider whether the given drive letter is a mapped drive on the host, for
        /// restore-location handling.
        /// </summary>
        public SubAgentServiceReturn CheckForMappedDriveRestoreLocation(string sessionToken, Host host,
            string driveLetter, out bool mapped)
        {
            // False is reported on any failure path as well as for an unmapped drive.
            mapped = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_136"));

                mapped = hypervHostEnvironmentProvider.CheckForMappedDriveRestoreLocation(host, driveLetter);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_053", exc));
            }
        }

        /// <summary>
        /// Returns the subset of the given paths that the provider reports as missing on the host.
        /// </summary>
        public SubAgentServiceReturn CheckFileExistStatus(string sessionToken, Host host,
            IEnumerable<string> files, out List<string> nonExistingFiles)
        {
            // Starts as an empty list, so on failure callers get "nothing missing" rather than
            // null and must rely on the result code.
            nonExistingFiles = new List<string>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_137"));

                // The provider's list replaces the default entirely; whatever it returns,
                // including null, is what the caller receives.
                nonExistingFiles = hypervHostEnvironmentProvider.CheckFileExistStatus(host, files);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_054", exc));
            }
        }

        /// <summary>
        /// Checks a single file path on the host through the provider.
        /// </summary>
        public SubAgentServiceReturn FileExists(string sessionToken, Host host,
            string fileLocation, out bool exists)
        {
            // False on failure as well as for a missing file.
            exists = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_138"));

                exists = hypervHostEnvironmentProvider.FileExists(host, fileLocation);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_055", exc));
            }
        }

        /// <summary>
        /// Checks a single folder path on the host through the provider, mirroring FileExists.
        /// </summary>
        public SubAgentServiceReturn FolderExists(string sessionToken, Host host, string folderLocation, out bool exists)
        {
            // False here covers both a missing folder and a failed call.
            exists = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_203"));

                exists = hypervHostEnvironmentProvider.FolderExists(host, folderLocation);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_204", exc));
            }
        }
        /// <summary>
        /// Lists files under the given path, filtered by the allowed extensions; the filtering
        /// itself happens in the provider.
        /// </summary>
        public SubAgentServiceReturn GetFileList(string sessionToken, Host host, string path, List<string> allowedFileExtensions, out List<LannotoFileInfo> foundFiles)
        {
            // An empty list is the default, so failure is only visible through the returned
            // result.
            foundFiles = new List<LannotoFileInfo>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_205"));

                // The provider's list replaces the default, so an empty extension list or path is
                // handled however the provider handles it.
                foundFiles = hypervHostEnvironmentProvider.GetFileList(host, path, allowedFileExtensions);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_056", exc));
            }
        }

        /// <summary>
        /// Searches a folder and its subfolders for file names matching a pattern, delegating the
        /// search to the provider.
        /// </summary>
        public SubAgentServiceReturn GetFilePatternRecursive(string sessionToken, Host host, string folder, string filePattern, out List<string> foundFiles)
        {
            // Empty list default, returned unchanged on authentication failure or exception.
            foundFiles = new List<string>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_205"));

                foundFiles = hypervHostEnvironmentProvider.GetFilePatternRecursive(host, folder, filePattern);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_206", exc));
            }
        }

        /// <summary>
        /// Deletes the given files on the host; Success means the provider returned without
        /// throwing.
        /// </summary>
        public SubAgentServiceReturn DeleteFiles(string sessionToken, Host host, List<string> fileLocations)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_196"));

                // The whole list is passed in one call, so how partial failures are reported
                // depends on whether the provider throws.
                hypervHostEnvironmentProvider.DeleteFiles(host, fileLocations);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_197", exc));
            }
        }

        /// <summary>
        /// Creates folderName under parentPath on the host and reports the new path plus two flags
        /// that explain a refusal.
        /// </summary>
        public SubAgentServiceReturn CreateNewDirectory(string sessionToken, Host host, string parentPath,
            string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists)
        {
            // All three out values get safe defaults first, so a caller rejected by the token
            // check sees an empty path and both flags false.
            newFolderPath = "";
            invalidFolderName = false;
            folderAlreadyExists = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.AuthenticationFailure,
                        new Exception("ALTERR_SUBAGENTSERVICE_140"));

                // The out parameters are passed by reference straight through, so whatever the
                // provider writes to them reaches the caller even when it returns false.
                var success = hypervHostEnvironmentProvider.CreateNewDirectory(host, parentPath, folderName,
                    out newFolderPath,
                    out invalidFolderName, out folderAlreadyExists);

                // A false return from the provider becomes an Exception result without an inner
                // exception and without logging, since nothing was thrown; the flags tell callers
                // whether the name was invalid or the folder already existed.
                if (!success)
                    return Response.Map(SubAgentServiceReturnResult.Exception,
                        new Exception("ALTERR_SUBAGENTSERVICE_182"));

                // Success is returned only when the provider reported true.
                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                // Only thrown exceptions are logged here; the false-return path above leaves no
                // log entry from this method.
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call",
                    exc);
                return Response.Map(SubAgentServiceReturnResult.Exception,
                    new Exception("ALTERR_SUBAGENTSERVICE_057", exc));
            }
        }
    }
}
