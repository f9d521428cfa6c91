/*
 * Reads datastores through the vSphere property collector: one method lists every datastore's
 * name, the other finds a datastore's reference by name. Both build a recursive container view of
 * Datastore objects under the root folder and traverse into it. Each requests one name property
 * and follows continuation tokens across pages of up to 100 objects. Failures inside the query are
 * rethrown with an ALTERR code and the original as inner exception; a missed name lookup throws a
 * separate code from outside the try. Logging goes through the private Log helper, which does
 * nothing without a log provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Vim25Api;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Vmware.Helpers
{
    public static class DatastoreHelper
    {
        /// <summary>
        /// Supplies the class name for trace labels.
        /// </summary>
        private static readonly Type Type = typeof(DatastoreHelper);

        /// <summary>
        /// Gets the names of all datastores
        /// </summary>
        public static string[] GetDatastoreNames(SessionManager session, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Datastore names", MethodInfo.GetCurrentMethod().Name);
                TraversalSpec tSpec = new TraversalSpec()
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };


                // The traversal steps from the container view into its 'view' list so each
                // datastore in it is reported.
                SelectionSpec[] sSpec =
                {
                    tSpec
                };

                var cViewType = new string[] { "Datastore" };

                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);

                // skip=true keeps the view itself out of the results; only the datastores it holds
                // come back.
                ObjectSpec objSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cViewSpec).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                ObjectSpec[] objSpecs =
                {
                    objSpec

                };

                PropertySpec[] pSpecs =
                {
                    new PropertySpec
                    {
                        // The listed names come from info.name, while the lookup below matches on
                        // summary.name.
                        type = "Datastore",
                        pathSet = new string[] { "info.name" }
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

                // Filled in page order; an inventory with no datastores gives an empty array.
                var dsNames = new List<string>();

                RetrieveOptions options = new RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true };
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
                                foreach (DynamicProperty dp in oc.propSet)
                                {
                                    // Cast straight to string, so a value of another type throws
                                    // and surfaces as code 001.
                                    dsNames.Add((string)dp.val);
                                    Log(logProvider, $"Adding datastore to list", MethodInfo.GetCurrentMethod().Name);
                                }
                            }
                        }
                        // An empty token means the last page has been read; otherwise the next
                        // page is requested with it.
                        if (string.IsNullOrEmpty(retv.token))
                        {
                            break;
                        }
                        retv = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, retv.token);

                    } while (retv != null);
                }

                Log(logProvider, $"Returning a total of {dsNames.Count} datastores", MethodInfo.GetCurrentMethod().Name);
                return dsNames.ToArray();

            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting datastore names", MethodInfo.GetCurrentMethod().Name, ex);
                // Any failure while building the view or reading pages ends here, with the
                // original kept as inner exception.
                throw new Exception($"ALTERR_VMWAREDATASTOREHELPER_001", ex);
            }


        }

        /// <summary>
        /// Gets the ManagedObjectReference of the datastore by providing its name.
        /// </summary>
        public static ManagedObjectReference GetDatastoreMorByName(SessionManager session, string datastoreName, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, $"Getting Datastore MOR By Datastore Name", MethodInfo.GetCurrentMethod().Name);
                var tSpec = new TraversalSpec
                {
                    name = "traverseEntities",
                    path = "view",
                    skip = false,
                    type = "ContainerView"
                };

                var sSpec = new SelectionSpec[] { tSpec };

                var cViewType = new string[] { "Datastore" };

                var cViewSpec = new CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder, cViewType, true);

                var objSpec = new ObjectSpec
                {
                    obj = session.VimService.CreateContainerView(cViewSpec).returnval,
                    skip = true,
                    selectSet = sSpec
                };

                // Only summary.name is fetched, since matching needs nothing else.
                var objPathSet = new string[] { "summary.name" };

                var pSpec = new PropertySpec
                {
                    type = "Datastore",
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

                var options = new RetrieveOptions()
                {
                    maxObjects = 100,
                    maxObjectsSpecified = true
                };

                var req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, listPData, options);

                // A null result skips the loop and falls through to the not-found throw.
                var retv = session.VimService.RetrievePropertiesEx(req).returnval;

                if (retv != null)
                {
                    do
                    {
                        foreach (var oc in retv.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var dp in oc.propSet)
                                {
                                    // Ordinal, case-sensitive match; non-string values are
                                    // skipped, and among duplicate names the first datastore met
                                    // is returned.
                                    if (dp.val is string name && name == datastoreName)
                                    {
                                        Log(logProvider, $"MOR of datastore {datastoreName} found. Returning", MethodInfo.GetCurrentMethod().Name);
                                        return oc.obj;
                                    }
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
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting MOR of datastore: {datastoreName}", MethodInfo.GetCurrentMethod().Name, ex);
                // The message is the code, a |^| separator, then the datastore name searched for.
                throw new Exception($"ALTERR_DATASTOREHELPER_001|^|{datastoreName}", ex);
            }

            // Reached only after all pages without a match; outside the try, so this 002 code is
            // not rewrapped as 001.
            Log(logProvider, $"MOR of datastore {datastoreName} not found", MethodInfo.GetCurrentMethod().Name);
            throw new Exception($"ALTERR_DATASTOREHELPER_002|^|{datastoreName}");

        }

        /// <summary>
        /// Traces only when a provider is given, attaching the exception if any; without a provider
        /// the console echo in interactive sessions is skipped too.
        /// </summary>
        private static void Log(Contracts.Interfaces.Logging.ILogProvider logProvider, string text, string methodName, Exception ex = null)
        {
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
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

    }

}
