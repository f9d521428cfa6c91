/*
 * Finds ESXi host managed object references through the vSphere property collector, and answers
 * two yes/no questions about a single host. Each lookup builds a recursive container view of every
 * HostSystem under the root folder. It then asks the property collector for one property per host,
 * in pages of up to 100 objects, and follows the continuation token until the server stops
 * returning one. The listing method collects every host, while the name and UUID lookups return on
 * the first exact match and throw a coded exception when none is found. The version and
 * free-licence checks catch their own failures and return a fixed answer instead. All methods log
 * through the optional provider by way of the shared Log helper.
 */
namespace Lannoto.Providers.Vmware.Helpers
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Lannoto.Contracts.Data.Common;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Providers.Vmware.HostEnvironment;

    using Vim25Api;

    #endregion
    public static class HostHelper
    {
        /// <summary>
        /// Used only as the type label passed to the log provider by Log.
        /// </summary>
        private static readonly Type Type = typeof(HostHelper);
        /// <summary>
        /// Returns every host reachable from the root folder, in the order the server pages them. A
        /// host is added once for each string value in its propSet, and since only "name" is
        /// requested that is at most once per host. Any failure is logged and replaced by the coded
        /// exception ALTERR_VMWAREHOSTHELPER_001.
        /// </summary>
        public static IEnumerable<ManagedObjectReference> GetHostManagedObjectReferences(SessionManager session, ILogProvider logProvider = null)
        {
            List<ManagedObjectReference> hosts = new List<ManagedObjectReference>();
            try
            {
                Log(logProvider, $"Getting Host MOR By Host Name", MethodBase.GetCurrentMethod().Name);

                // Lets the collector walk from the container view through its "view" property to
                // the objects the view lists.
                TraversalSpec tSpec = new TraversalSpec()
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };
                SelectionSpec[] sSpec = { tSpec };

                // The recursive view over rootFolder lists every HostSystem at any depth, not only
                // direct children of the root.
                var cvRequest = new CreateContainerViewRequest(
                    _this: session.ServiceContent.viewManager,
                    container: session.ServiceContent.rootFolder,
                    type: new[] { "HostSystem" },
                    recursive: true
                );
                // skip = true keeps the container view itself out of the results, so each returned
                // object is a host.
                ObjectSpec oSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cvRequest).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                var pSpec = new PropertySpec
                {
                    type = "HostSystem",
                    pathSet = new[] { "name" }
                };
                var pfSpec = new PropertyFilterSpec
                {
                    objectSet = new[] { oSpec },
                    propSet = new[] { pSpec }
                };
                // maxObjects = 100 caps each page, so larger inventories come back in several
                // pages linked by a token.
                var optionsMaxObjects = new RetrievePropertiesExRequest(
                    _this: session.ServiceContent.propertyCollector,
                    specSet: new[] { pfSpec },
                    options: new RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true }
                );
                RetrieveResult results = session.VimService.RetrievePropertiesEx(optionsMaxObjects).returnval;

                if (results != null)
                {
                    do
                    {
                        foreach (ObjectContent oc in results.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var ds in oc.propSet)
                                {
                                    // Only string values count, so a host whose name property
                                    // comes back in another form is left out of the list.
                                    if (ds.val is string)
                                    {
                                        hosts.Add(oc.obj);
                                    }
                                }
                            }
                        }
                        // A null or empty token marks the last page; otherwise the next page is
                        // fetched with it. For example, 250 hosts could arrive as pages of 100,
                        // 100 and 50.
                        if (string.IsNullOrEmpty(results.token))
                        {
                            break;
                        }
                        results = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, results.token);
                    } while (results != null);
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting MORs", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREHOSTHELPER_001");
            }
            return hosts;
        }
        /// <summary>
        /// Finds the host whose summary.config.name equals hostname exactly, using an ordinal,
        /// case-sensitive comparison, and stops paging as soon as it matches. Errors while querying
        /// become ALTERR_VMWAREHOSTHELPER_002, with the host name after the |^| separator and the
        /// cause as the inner exception. A completed search with no match throws
        /// ALTERR_VMWAREHOSTHELPER_003 instead.
        /// </summary>
        public static ManagedObjectReference GetHostManagedObjectReferenceByHostName(SessionManager session, string hostname, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Host MOR By Host Name", MethodBase.GetCurrentMethod().Name);

                TraversalSpec tSpec = new TraversalSpec()
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };
                SelectionSpec[] sSpec = { tSpec };

                var cvRequest = new CreateContainerViewRequest(
                    _this: session.ServiceContent.viewManager,
                    container: session.ServiceContent.rootFolder,
                    type: new[] { "HostSystem" },
                    recursive: true
                );
                var oSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cvRequest).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                // Matches against summary.config.name rather than the top-level name read when
                // listing hosts.
                var pSpec = new PropertySpec
                {
                    type = "HostSystem",
                    pathSet = new[] { "summary.config.name" }
                };
                var pfSpec = new PropertyFilterSpec
                {
                    objectSet = new[] { oSpec },
                    propSet = new[] { pSpec }
                };
                var optionsMaxObjects = new RetrievePropertiesExRequest(
                    _this: session.ServiceContent.propertyCollector,
                    specSet: new[] { pfSpec },
                    options: new RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true }
                );
                RetrieveResult results = session.VimService.RetrievePropertiesEx(optionsMaxObjects).returnval;

                if (results != null)
                {
                    do
                    {
                        foreach (ObjectContent oc in results.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var ds in oc.propSet)
                                {
                                    // The pattern binds the value only when it is a string, so a
                                    // null or non-string value never matches.
                                    if (ds.val is string hostNameVal && hostNameVal == hostname)
                                    {
                                        Log(logProvider, $"MOR of hostname {hostname} found. Returning", MethodBase.GetCurrentMethod().Name);
                                        // Returning here leaves any remaining pages unread.
                                        return oc.obj;
                                    }
                                }
                            }
                        }
                        if (string.IsNullOrEmpty(results.token))
                        {
                            break;
                        }
                        results = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, results.token);
                    } while (results != null);
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting MOR of host: {hostname}", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREHOSTHELPER_002|^|" + hostname, ex);
            }
            // Reached only when every page was read without a match; the exception is thrown
            // outside the try, so it is not rewrapped as _002.
            Log(logProvider, $"MOR of host {hostname} not found", MethodBase.GetCurrentMethod().Name);
            throw new Exception("ALTERR_VMWAREHOSTHELPER_003|^|" + hostname);
        }
        /// <summary>
        /// Runs the same search as the name lookup but compares summary.hardware.uuid with hostId.
        /// hostId must therefore be the hardware UUID in the exact text form the server returns,
        /// and a difference in casing does not match. Query failures throw _004, and a finished
        /// search with no match throws _005, each with hostId appended after |^|.
        /// </summary>
        public static ManagedObjectReference GetHostManagedObjectReferenceByHostId(SessionManager session, string hostId, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Host MOR By Host UUID", MethodBase.GetCurrentMethod().Name);

                TraversalSpec tSpec = new TraversalSpec()
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };
                SelectionSpec[] sSpec = { tSpec };

                CreateContainerViewRequest cvRequest = new CreateContainerViewRequest(
                    _this: session.ServiceContent.viewManager,
                    container: session.ServiceContent.rootFolder,
                    type: new[] { "HostSystem" },
                    recursive: true
                );
                ObjectSpec oSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cvRequest).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                PropertySpec pSpec = new PropertySpec
                {
                    type = "HostSystem",
                    pathSet = new[] { "summary.hardware.uuid" }
                };
                PropertyFilterSpec pfSpec = new PropertyFilterSpec
                {
                    objectSet = new[] { oSpec },
                    propSet = new[] { pSpec }
                };
                var optionsMaxObjects = new RetrievePropertiesExRequest(
                    _this: session.ServiceContent.propertyCollector,
                    specSet: new[] { pfSpec },
                    options: new RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true }
                );
                RetrieveResult results = session.VimService.RetrievePropertiesEx(optionsMaxObjects).returnval;

                if (results != null)
                {
                    do
                    {
                        foreach (ObjectContent oc in results.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var ds in oc.propSet)
                                {
                                    if (ds.val is string hostIdVal && hostIdVal == hostId)
                                    {
                                        Log(logProvider, $"MOR of hostname {hostId} found. Returning", MethodBase.GetCurrentMethod().Name);
                                        return oc.obj;
                                    }
                                }
                            }
                        }
                        if (string.IsNullOrEmpty(results.token))
                        {
                            break;
                        }
                        results = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, results.token);
                    } while (results != null);
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting MOR of host: {hostId}", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREHOSTHELPER_004|^|" + hostId, ex);
            }
            Log(logProvider, $"MOR of host {hostId} not found", MethodBase.GetCurrentMethod().Name);
            throw new Exception("ALTERR_VMWAREHOSTHELPER_005|^|" + hostId);
        }
        /// <summary>
        /// Reports whether the host's major version is above 4, reading the text before the first
        /// dot of the version that QueryOperation returns. For example, "6.7.0" gives 6 and returns
        /// true, while "4.1" gives 4 and returns false. If the version cannot be fetched or parsed,
        /// the failure is logged and the host is treated as supported.
        /// </summary>
        public static bool IsHostVersionSupported(SessionManager session, HostBase host, ILogProvider logProvider = null)
        {
            try
            {
                QueryOperation queryOperation = new QueryOperation(session);
                var hostVersion = queryOperation.GetHostVersion(host);
                // Convert.ToInt32 throws on non-numeric text such as an empty version, which sends
                // control to the catch and so gives a true result.
                if (Convert.ToInt32(hostVersion.Split('.')[0]) <= 4)
                {
                    Log(logProvider, $"Host Version: {hostVersion} is not supported", MethodBase.GetCurrentMethod().Name);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log(logProvider, "Could not check whether host is supported", MethodBase.GetCurrentMethod().Name, e);
                return true;
            }
        }
        /// <summary>
        /// Returns true when the session's license manager holds any license whose editionKey
        /// equals esx.hypervisor.cpuPackage, ignoring case. A host connected through a management
        /// server gets false without any query. Any exception, including one raised by a null
        /// editionKey, is logged and also gives false.
        /// </summary>
        public static bool IsHostAFreeVersion(SessionManager session, HostBase host, ILogProvider logProvider = null)
        {
            try
            {
                if (host.UseManagementServerConnection) { return false; }
                // Reads the license manager of the connected session rather than a property of the
                // host object itself.
                LicenseManagerLicenseInfo[] licenses = (LicenseManagerLicenseInfo[])DataAccessHelper.GetProperty(session, session.ServiceContent.licenseManager, "LicenseManager", "licenses");
                if (licenses != null)
                {
                    return licenses.Any(license => license.editionKey.Equals("esx.hypervisor.cpuPackage", StringComparison.OrdinalIgnoreCase));
                }
                return false;
            }
            catch (Exception e)
            {
                Log(logProvider, $"Could not check whether host {host.HostAddress} is a free esxi", MethodBase.GetCurrentMethod().Name, e);
                return false;
            }
        }
        /// <summary>
        /// Writes a trace entry labelled with this class and the calling method's name, attaching
        /// the exception when one is given. It also echoes the text to the console when the process
        /// runs interactively. With a null provider nothing is written at all, not even to the
        /// console.
        /// </summary>
        private static void Log(ILogProvider logProvider, string text, string methodName, Exception ex = null)
        {
            if (logProvider == null) { return; }
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName, null), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName, null), text, ex);
            }
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
