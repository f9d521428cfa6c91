/*
 * Resolves resource pool managed object references, either the pool belonging to one host or pools
 * found anywhere in the inventory. The per-host methods step from the host to its parent compute
 * resource, then read that resource's resourcePool property through DataAccessHelper. One of them
 * starts from a host name resolved by HostHelper, the other from an existing host reference. The
 * inventory methods reuse the container-view and property-collector pattern over every
 * ResourcePool under the root folder, requesting each pool's runtime property so the pool appears
 * in the results. Failures inside each method's try are logged and rethrown as coded exceptions
 * that wrap the cause.
 */
namespace Lannoto.Providers.Vmware.Helpers
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Lannoto.Contracts.Data.Common;
    using Lannoto.Contracts.Interfaces.Logging;
    using Vim25Api;

    #endregion
    public static class ResourcePoolHelper
    {
        /// <summary>
        /// Log label, used the same way as in HostHelper.
        /// </summary>
        private static readonly Type Type = typeof(ResourcePoolHelper);
        /// <summary>
        /// A host name that HostHelper cannot find surfaces here as
        /// ALTERR_VMWARERESOURCEPOOLHELPER_001, with the name after |^| and the HostHelper
        /// exception kept as the inner exception. The parent is read as a ComputeResource, and the
        /// method returns whatever that resource's resourcePool property holds.
        /// </summary>
        public static ManagedObjectReference GetHostResourcePoolMorByHostName(SessionManager session, string hostName, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Resource Pool of Host: {hostName}", MethodBase.GetCurrentMethod().Name);
                ManagedObjectReference hostMor = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostName, logProvider);
                // The casts expect GetProperty to return a ManagedObjectReference; any other type
                // throws InvalidCastException, which is wrapped like any other failure.
                ManagedObjectReference computeResource = (ManagedObjectReference)DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "parent", logProvider);
                ManagedObjectReference resourcePool = (ManagedObjectReference)DataAccessHelper.GetProperty(session, computeResource, "ComputeResource", "resourcePool");
                Log(logProvider, $"Resource Pool of Host: {hostName} retrieved", MethodBase.GetCurrentMethod().Name);
                return resourcePool;
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting resource pool MOR for host {hostName}", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESOURCEPOOLHELPER_001|^|" + hostName, ex);
            }
        }
        /// <summary>
        /// Makes the same two-step walk as the name-based method but starts from a known host
        /// reference and uses GetPropertyMor, so no cast is needed. Failures become
        /// ALTERR_VMWARERESOURCEPOOLHELPER_002, whose message does not include the host.
        /// </summary>
        public static ManagedObjectReference GetHostResourcePoolMorByHostMor(SessionManager session, ManagedObjectReference hostMor, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, "Getting Host Resource Pool MOR", MethodBase.GetCurrentMethod().Name);
                ManagedObjectReference computeResource = DataAccessHelper.GetPropertyMor(session, hostMor, "HostSystem", "parent", logProvider);
                ManagedObjectReference resourcePool = DataAccessHelper.GetPropertyMor(session, computeResource, "ComputeResource", "resourcePool");
                Log(logProvider, "Host Resource Pool MOR retrived", MethodBase.GetCurrentMethod().Name);
                return resourcePool;
            }
            catch (Exception ex)
            {
                Log(logProvider, "An exception has occured while getting resource pool host's MOR for host", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESOURCEPOOLHELPER_002", ex);
            }
        }
        /// <summary>
        /// Returns the first pool, within the first page of results, that came back with a non-null
        /// propSet; which pool counts as first depends on the order the server returns them. No
        /// page size is set here and the token is never followed, so only that first page is
        /// searched. An empty inventory, or one where no pool carries the runtime property, throws
        /// ALTERR_VMWARERESOURCEPOOLHELPER_004 from outside the try.
        /// </summary>
        public static ManagedObjectReference GetFirstResourcePool(SessionManager session, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MORs of first Resource Pool", MethodBase.GetCurrentMethod().Name);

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
                    type: new[] { "ResourcePool" },
                    recursive: true
                );
                ObjectSpec oSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cvRequest).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                ObjectSpec[] oSpecs = { oSpec };
                PropertySpec pSpec = new PropertySpec
                {
                    type = "ResourcePool",
                    pathSet = new[] { "runtime" }
                };
                PropertySpec[] pSpecs = { pSpec };
                PropertyFilterSpec pfSpec = new PropertyFilterSpec
                {
                    objectSet = oSpecs,
                    propSet = pSpecs
                };
                PropertyFilterSpec[] pfSpecs = { pfSpec };
                // Left empty, so the server decides how many objects to return in the page.
                RetrieveOptions retOptions = new RetrieveOptions
                {
                };
                RetrievePropertiesExRequest propRequest = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, pfSpecs, retOptions);

                RetrieveResult results = session.VimService.RetrievePropertiesEx(propRequest).returnval;
                if (results != null)
                {
                    foreach (ObjectContent oc in results.objects)
                    {
                        if (oc.propSet != null)
                        {
                            // The loop exits on its first property, so a pool with an empty
                            // propSet array is passed over and the next pool is tried.
                            foreach (var ds in oc.propSet)
                            {
                                Log(logProvider, $"First resource pool has been found. Returning its MOR", MethodBase.GetCurrentMethod().Name);
                                return oc.obj;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting first resource pool", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREDATACENTERHELPER_003", ex);
            }
            // Reached when the first page holds no usable pool; because it is outside the try it
            // is not rewrapped.
            Log(logProvider, $"First resource pool not found", MethodBase.GetCurrentMethod().Name);
            throw new Exception("ALTERR_VMWARERESOURCEPOOLHELPER_004");
        }
        /// <summary>
        /// Collects the references of every resource pool in the inventory, following the
        /// continuation token across pages capped at 100 objects. A pool is added once per returned
        /// property; with only runtime requested that is once per pool, and pools whose propSet is
        /// null are left out. Any failure, including one midway through paging, discards the
        /// partial list and throws ALTERR_VMWARERESOURCEPOOLHELPER_005 wrapping the cause.
        /// </summary>
        public static List<ManagedObjectReference> GetResourcePools(SessionManager session, ILogProvider logProvider = null)
        {
            try
            {
                List<ManagedObjectReference> resourcePools = new List<ManagedObjectReference>();
                Log(logProvider, $"Getting MORs of first Resource Pool", MethodBase.GetCurrentMethod().Name);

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
                    type: new[] { "ResourcePool" },
                    recursive: true
                );
                ObjectSpec oSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cvRequest).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                ObjectSpec[] oSpecs = { oSpec };
                PropertySpec pSpec = new PropertySpec
                {
                    type = "ResourcePool",
                    pathSet = new[] { "runtime" }
                };
                PropertySpec[] pSpecs = { pSpec };
                PropertyFilterSpec pfSpec = new PropertyFilterSpec
                {
                    objectSet = oSpecs,
                    propSet = pSpecs
                };
                PropertyFilterSpec[] pfSpecs = { pfSpec };
                RetrieveOptions retOptions = new RetrieveOptions
                {
                    maxObjects = 100,
                    maxObjectsSpecified = true
                };
                RetrievePropertiesExRequest propRequest = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, pfSpecs, retOptions);

                RetrieveResult results = session.VimService.RetrievePropertiesEx(propRequest).returnval;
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
                                    Log(logProvider, $"Adding Resource Pool to list", MethodBase.GetCurrentMethod().Name);
                                    resourcePools.Add(oc.obj);

                                }

                            }
                        }
                        // A null or empty token means the last page has been read. For example,
                        // 230 pools could arrive as pages of 100, 100 and 30.
                        if (string.IsNullOrEmpty(results.token))
                        {
                            break;
                        }
                        results = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, results.token);
                    } while (results != null);
                }
                Log(logProvider, $"Returning ResourcePool MORs", MethodBase.GetCurrentMethod().Name);
                return resourcePools;
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting first resource pool", MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWARERESOURCEPOOLHELPER_005", ex);
            }
        }
        /// <summary>
        /// Same behaviour as the Log helper in HostHelper: silent when the provider is null, traces
        /// with this class as the label, and mirrors the text to the console in interactive
        /// sessions.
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
