/*
 * Finds vSphere datacenters and resolves which datacenter holds a given VM or host, using the
 * property collector of a session's VimService. The first four methods share one pattern: create a
 * recursive container view of Datacenter objects under the root folder, wrap it in a property
 * filter asking for one property, and read the results one page at a time with
 * RetrievePropertiesEx and then ContinueRetrievePropertiesEx until the token runs out. The three
 * lookup-by-member methods get the datacenter list from GetDatacentersManagedObjectReferences. For
 * each datacenter they walk its datastores, then the VMs or host mounts on each datastore, reading
 * properties through DataAccessHelper. Errors are rethrown as exceptions whose message is an error
 * code, sometimes followed by "|^|" and the searched value; a miss throws a different code, except
 * in GetVmFolder, which returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Vim25Api;
using System.Collections;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Vmware.Helpers
{
    public static class DatacenterHelper
    {
        /// <summary>
        /// Used only by Log, where its ToString supplies the type part of each trace label.
        /// </summary>
        private static readonly Type Type = typeof(DatacenterHelper);

        /// <summary>
        /// Gets the MOR of a datacenter by providing the datacenter's name. Throws exception if datacenter not found.
        /// </summary>
        public static ManagedObjectReference GetDatacenterManagedObjectReferenceByDatacenterName(SessionManager session, string dcName, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Datacenter MOR By Datacenter Name", MethodInfo.GetCurrentMethod().Name);
                // Tells the collector to go from the container view along its "view" property to
                // the datacenters it lists; skip=false keeps those reached objects in the result.
                var tSpec = new TraversalSpec
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };

                var sSpec = new SelectionSpec[] { tSpec };

                var cViewType = new string[] { "Datacenter" };

                // The final true makes the view recursive, so datacenters inside nested folders
                // under the root folder are listed too, not just direct children.
                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);

                // skip=true leaves the container view itself out of the results, so each returned
                // object is a datacenter reached through tSpec.
                var objSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cViewSpec).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                // Only the name is fetched, because the match below compares names and then
                // returns the object reference itself.
                var objPathSet = new string[] { "name" };

                var pSpec = new PropertySpec
                {
                    type = "Datacenter",
                    pathSet = objPathSet
                };

                var listPData = new PropertyFilterSpec[]
                {
                    new PropertyFilterSpec()
                    {
                        objectSet = new ObjectSpec[]{objSpec},
                        propSet = new PropertySpec[] {pSpec}

                    }
                };

                // The server sends at most 100 objects per page. Any further objects come back
                // behind a continuation token that the loop below follows.
                var options = new RetrieveOptions
                {
                    maxObjects = 100,
                    maxObjectsSpecified = true
                };

                var req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, listPData, options);

                var retOptions = session.VimService.RetrievePropertiesEx(req).returnval;

                // A null result means the collector found nothing, so control falls through to the
                // not-found throw.
                if (retOptions != null)
                {
                    do
                    {
                        foreach (var oc in retOptions.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var dp in oc.propSet)
                                {
                                    // The pattern match reads the value only if it is a string.
                                    // The match is exact and case-sensitive, so "DC1" does not
                                    // match "dc1". Returning here stops paging early, and the
                                    // remaining pages are never requested.
                                    if (dp.val is string name && name == dcName)
                                    {
                                        Log(logProvider, $"MOR of Datacenter {dcName} found. Returning", MethodInfo.GetCurrentMethod().Name);
                                        return oc.obj;
                                    }
                                }
                            }
                        }

                        // An empty or null token marks the last page. Without this check,
                        // ContinueRetrievePropertiesEx would be called with no token.
                        if (string.IsNullOrEmpty(retOptions.token))
                        {
                            break;
                        }

                        // Gets the next page of up to 100 objects, and the do loop scans it the
                        // same way.
                        retOptions = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, retOptions.token);

                    } while (retOptions != null);
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including server or network errors, is logged with
                // its exception and rethrown as code 001 with the name appended after "|^|".
                Log(logProvider, $"An exception has occured while getting MOR of Datacenter: {dcName}", MethodInfo.GetCurrentMethod().Name, ex);
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_001|^|{dcName}", ex);
            }

            // Reached only after every page was scanned with no match. This throw is outside the
            // try, so it surfaces as code 002 and is not wrapped in 001.
            Log(logProvider, $"MOR of Datacenter: {dcName} was not found", MethodInfo.GetCurrentMethod().Name);
            throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_002|^|{dcName}");

        }

        /// <summary>
        /// Gets the MORs of all datacenters
        /// </summary>
        public static IEnumerable<ManagedObjectReference> GetDatacentersManagedObjectReferences(SessionManager session, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MORs of Datacenters", MethodInfo.GetCurrentMethod().Name);
                // Collects references across all pages. If there are no datacenters, the method
                // returns it empty instead of throwing.
                List<ManagedObjectReference> morList = new List<ManagedObjectReference>();
                var tSpec = new TraversalSpec
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };

                var sSpec = new SelectionSpec[] { tSpec };

                var cViewType = new string[] { "Datacenter" };

                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);

                var objSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cViewSpec).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                var objPathSet = new string[] { "name" };

                var pSpec = new PropertySpec
                {
                    type = "Datacenter",
                    pathSet = objPathSet
                };

                var listPData = new PropertyFilterSpec[]
                {
                    new PropertyFilterSpec()
                    {
                        objectSet = new ObjectSpec[]{objSpec},
                        propSet = new PropertySpec[] {pSpec}

                    }
                };

                var options = new RetrieveOptions
                {
                    maxObjects = 100,
                    maxObjectsSpecified = true
                };

                var req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, listPData, options);

                var retOptions = session.VimService.RetrievePropertiesEx(req).returnval;

                if (retOptions != null)
                {
                    do
                    {
                        foreach (var oc in retOptions.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var dp in oc.propSet)
                                {
                                    // Adds the reference once per property returned. Only "name"
                                    // is requested, so this gives one entry per datacenter whose
                                    // propSet is not null. Objects with a null propSet are left
                                    // out.
                                    morList.Add(oc.obj);
                                    Log(logProvider, $"Adding Datacenter MOR", MethodInfo.GetCurrentMethod().Name);
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(retOptions.token))
                        {
                            break;
                        }

                        retOptions = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, retOptions.token);

                    } while (retOptions != null);
                }

                // Reached whether or not anything was added. A null first result also ends here
                // with an empty list.
                Log(logProvider, $"Returning MORs of Datacenter", MethodInfo.GetCurrentMethod().Name);
                return morList;
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting Datacenter MORs", MethodInfo.GetCurrentMethod().Name, ex);
                // Unlike the single-name lookup, this code carries no value after it. Callers that
                // split on "|^|" get a single part.
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_003", ex);
            }

        }

        /// <summary>
        ///  Gets the ManagedObjectReference of the first datacenter's VM folder.
        /// </summary>
        public static ManagedObjectReference GetVmFolder(SessionManager session, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting VM Folder", MethodInfo.GetCurrentMethod().Name);
                // Declared directly as TraversalSpec[] so it can be assigned to selectSet below.
                // Its content is the same traversal as in the methods above.
                TraversalSpec[] tSpec =
               {
                    new TraversalSpec
                    {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                    }
                    };

                var cViewType = new string[] { "Datacenter" };

                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);
                ObjectSpec[] objSpecs =
                {
        new ObjectSpec
        {
            obj = session.VimService.CreateContainerView(cViewSpec).returnval,
            skip = true,
            selectSet = tSpec
            }
         };

                PropertySpec[] pSpecs =
                {
        new PropertySpec
        {
            // Asks for each datacenter's vmFolder property instead of its name, so the value
            // returned is the folder reference itself.
            type = "Datacenter",
            pathSet = new string[] { "vmFolder" }
        }
        };

                PropertyFilterSpec[] pflSpecs =
                {
        new PropertyFilterSpec
        {
            objectSet = objSpecs,
            propSet=pSpecs
        }
    };

                // Same paging settings as above: 100 objects per page, with a continuation token
                // for the rest.
                RetrieveOptions options = new RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true };
                RetrievePropertiesExRequest req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, pflSpecs, options);
                RetrieveResult retv = session.VimService.RetrievePropertiesEx(req).returnval;

                if (retv != null)
                {
                    do
                    {
                        foreach (ObjectContent oc in retv.objects)
                        {
                            if (oc.propSet != null)
                            {
                                // Returns the first property of the first datacenter that has one.
                                // With several datacenters, which folder comes back depends on the
                                // order the server returns them. The cast assumes the vmFolder
                                // value arrives as a ManagedObjectReference.
                                foreach (DynamicProperty dp in oc.propSet)
                                {
                                    Log(logProvider, $"VM Folder found. Returning", MethodInfo.GetCurrentMethod().Name);
                                    return (ManagedObjectReference)dp.val;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(retv.token))
                        {
                            break;
                        }

                        retv = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, retv.token);

                    } while (retv != null);
                }

                Log(logProvider, $"VM Folder not found. Returning null", MethodInfo.GetCurrentMethod().Name);
                // Unlike the other methods, a miss here returns null instead of throwing, so
                // callers must check for null before using the result.
                return null;
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting VmFolder", MethodInfo.GetCurrentMethod().Name, ex);
                // Wraps any failure, including a failed cast of the property value, as code 004.
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_004", ex);
            }

        }

        /// <summary>
        /// Gets the ManagedObjectReference of the first datacenter.
        /// </summary>
        public static ManagedObjectReference GetFirstDatacenter(SessionManager session, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MOR of first Datacenter", MethodInfo.GetCurrentMethod().Name);
                TraversalSpec[] tSpec =
               {
                    new TraversalSpec
                    {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                    }
                    };

                var cViewType = new string[] { "Datacenter" };

                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);

                ObjectSpec[] objSpecs =
                {
        new ObjectSpec
        {
            obj = session.VimService.CreateContainerView(cViewSpec).returnval,
            skip = true,
            selectSet = tSpec

        }
        };

                PropertySpec[] pSpecs =
                {
        new PropertySpec
        {
            // Name is requested only so that each datacenter comes back with a non-empty propSet;
            // the value itself is never read.
            type = "Datacenter",
            pathSet = new string[] { "name" }
        }
        };

                PropertyFilterSpec[] pflSpecs =
                {
        new PropertyFilterSpec
        {
            objectSet = objSpecs,
            propSet=pSpecs
        }
    };

                // No maxObjects is set, so the server's default page size applies. Only this first
                // page is examined; no continuation token is followed.
                RetrieveOptions options = new RetrieveOptions();
                RetrievePropertiesExRequest req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, pflSpecs, options);
                RetrieveResult retv = session.VimService.RetrievePropertiesEx(req).returnval;

                if (retv != null)
                {
                    foreach (ObjectContent oc in retv.objects)
                    {
                        if (oc.propSet != null)
                        {
                            // The loop body returns immediately, so the result is the first object
                            // on the first page that has any property.
                            foreach (DynamicProperty dp in oc.propSet)
                            {
                                Log(logProvider, $"First datacenter has been found. Returning its MOR", MethodInfo.GetCurrentMethod().Name);
                                return oc.obj;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting first datacenter", MethodInfo.GetCurrentMethod().Name, ex);
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_005", ex);
            }

            // Reached when the first page is null, empty, or holds no object with properties; this
            // throws code 006, outside the try.
            Log(logProvider, $"First datacenter not found", MethodInfo.GetCurrentMethod().Name);
            throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_006");
        }

        /// <summary>
        /// Gets the ManagedObjectReference of the datacenter that holds the virtual machine given.
        /// </summary>
        public static ManagedObjectReference GetVirtualMachineDatacenterMorByVmName(SessionManager session, string vmName, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MOR of Datacenter by VM Name", MethodInfo.GetCurrentMethod().Name);
                // The nested call gets no log provider, so its own trace lines are not written
                // during this lookup.
                IEnumerable<ManagedObjectReference> dcMors = GetDatacentersManagedObjectReferences(session);

                foreach (var dcMor in dcMors)
                {
                    // Lists the datastores of this datacenter. VMs are found through the
                    // datastores they sit on, not through the datacenter's folders.
                    var dsMors = DataAccessHelper.GetPropertyMors(session, dcMor, "Datacenter", "datastore");
                    foreach (var dsMor in dsMors)
                    {
                        // A VM stored on several datastores shows up in several of these lists and
                        // can be checked more than once. That does not change the result, because
                        // the first match returns.
                        var vmMors = DataAccessHelper.GetPropertyMors(session, dsMor, "Datastore", "vm");

                        foreach (var vmMor in vmMors)
                        {
                            // Makes one property read per VM, so the number of server calls grows
                            // with the number of VMs scanned before a match. The comparison with
                            // vmName is exact and case-sensitive.
                            if (DataAccessHelper.GetProperty(session, vmMor, "VirtualMachine", "config.name")
                                .ToString() == vmName)
                            {
                                Log(logProvider, $"Datacenter of VM {vmName} found. Returning", MethodInfo.GetCurrentMethod().Name);
                                // Returns the datacenter being scanned when the match happens,
                                // which is the first one in list order whose datastores hold a VM
                                // with this name.
                                return dcMor;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting datacenter of VM {vmName}", MethodInfo.GetCurrentMethod().Name, ex);
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_007|^|{vmName}", ex);
            }

            Log(logProvider, $"Datacenter for VM {vmName} not found", MethodInfo.GetCurrentMethod().Name);
            // Thrown outside the try when no datacenter has a matching VM, so a miss surfaces as
            // code 008 and is not wrapped in 007.
            throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_008|^|{vmName}");
        }

        /// <summary>
        /// Gets the ManagedObjectReference of the datacenter that holds the host specified.
        /// </summary>
        public static ManagedObjectReference GetHostDatacenterMorByHostName(SessionManager session, string hostName, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MOR of Datacenter by Host Name", MethodInfo.GetCurrentMethod().Name);
                IEnumerable<ManagedObjectReference> dcMors = GetDatacentersManagedObjectReferences(session);

                foreach (var dcMor in dcMors)
                {
                    var dsMors = DataAccessHelper.GetPropertyMors(session, dcMor, "Datacenter", "datastore");
                    foreach (var dsMor in dsMors)
                    {
                        // The datastore's "host" property is read as an array of
                        // DatastoreHostMount, one entry per host that mounts this datastore.
                        var dshMounts = (DatastoreHostMount[])DataAccessHelper.GetProperty(session, dsMor, "Datastore", "host");

                        foreach (var dshMount in dshMounts)
                        {
                            // Each mount's key is used as a HostSystem reference to read that
                            // host's configured name. This is one server call per mount.
                            var mountedHostName = DataAccessHelper.GetProperty(session, dshMount.key, "HostSystem", "summary.config.name")
                                .ToString();

                            // Ordinal and case-insensitive, so "ESX01" matches "esx01". A host
                            // with no datastore in any datacenter is never reached and ends in
                            // code 010.
                            if (mountedHostName.Equals(hostName, StringComparison.OrdinalIgnoreCase))
                            {
                                Log(logProvider, $"Host {mountedHostName} found. Returning", MethodInfo.GetCurrentMethod().Name);
                                return dcMor;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting datacenter MOR for host {hostName}", MethodInfo.GetCurrentMethod().Name, ex);
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_009|^|{hostName}", ex);
            }

            Log(logProvider, $"Datacenter MOR of host {hostName} not found", MethodInfo.GetCurrentMethod().Name);
            throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_010|^|{hostName}");
        }

        /// <summary>
        /// Gets the ManagedObjectReference of the datacenter that holds the virtual machine with ID given.
        /// </summary>
        public static ManagedObjectReference GetVirtualMachineDatacenterMorByVmId(SessionManager session, string vmId, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting MOR of Datacenter by VM ID", MethodInfo.GetCurrentMethod().Name);
                IEnumerable<ManagedObjectReference> dcMors = GetDatacentersManagedObjectReferences(session);

                foreach (var dcMor in dcMors)
                {
                    var dsMors = DataAccessHelper.GetPropertyMors(session, dcMor, "Datacenter", "datastore");
                    foreach (var dsMor in dsMors)
                    {
                        var vmMors = DataAccessHelper.GetPropertyMors(session, dsMor, "Datastore", "vm");

                        foreach (var vmMor in vmMors)
                        {
                            // Compares the VM's config.uuid as a plain exact string, so vmId must
                            // use the same letter case and hyphen format the server reports.
                            if (DataAccessHelper.GetProperty(session, vmMor, "VirtualMachine", "config.uuid")
                                .ToString() == vmId)
                            {
                                Log(logProvider, $"Datacenter of VM {vmId} found. Returning", MethodInfo.GetCurrentMethod().Name);
                                return dcMor;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting datacenter MOR of VM: {vmId}", MethodInfo.GetCurrentMethod().Name, ex);
                throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_011|^|{vmId}", ex);
            }

            Log(logProvider, $"Datacenter MOR of VM: {vmId} not found", MethodInfo.GetCurrentMethod().Name);
            // Thrown outside the try when no VM in any datacenter has this uuid, so the caller can
            // tell a miss (012) apart from a failure (011).
            throw new Exception($"ALTERR_VMWAREDATACENTERHELPER_012|^|{vmId}");
        }

        /// <summary>
        /// Writes a trace line labelled with this type's name and the calling method's name,
        /// attaching the exception when one is given.
        /// </summary>
        private static void Log(Contracts.Interfaces.Logging.ILogProvider logProvider, string text, string methodName, Exception ex = null)
        {
            // With no provider nothing is written at all, including the console echo below.
            if (logProvider == null)
                return;

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName), text, ex);
            }
            // Echoes the text to the console only when the process runs in user-interactive mode,
            // for example as a console app and not as a Windows service.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
