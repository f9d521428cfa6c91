/*
 * Looks up vSphere cluster compute resources through a session's property collector, either
 * listing every cluster reference or finding one by its exact name. Both public methods build the
 * same query: a recursive container view of ClusterComputeResource objects under the root folder,
 * a traversal spec that walks the view's contents, and a property filter naming one property.
 * Results are then read in pages of up to 100 objects until the server returns no continuation
 * token. Both methods read VimService and ServiceContent from the passed session, so it must be
 * set up before calling. Failures are logged and rethrown as a generic exception whose message is
 * an error code, sometimes followed by '|^|' and the cluster name.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Vmware.Helpers
{
    public static class ClusterHelper
    {
      #region Private Members

      /// <summary>
      /// Cached type whose full name, via ToString, labels every trace entry written by Log.
      /// </summary>
      private static readonly Type Type = typeof (ClusterHelper);

      #endregion

      #region Helpers

      /// <summary>
      /// Returns the references of all clusters that report a 'summary' property; the summary
      /// values themselves are discarded, because the property only serves to make each cluster
      /// appear in the result. An object is added once per returned property, which with the single
      /// requested path means one entry per cluster. A new container view is created on every call.
      /// </summary>
      public static IEnumerable<Vim25Api.ManagedObjectReference> GetClusterComputeResourcesManagedObjectReferences(SessionManager session, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, "Getting ClusterComputeResourcesMORs", System.Reflection.MethodBase.GetCurrentMethod().Name);

                var clusters = new List<Vim25Api.ManagedObjectReference>();

                //Creating Container view
                Vim25Api.TraversalSpec tSpec = new Vim25Api.TraversalSpec
                                         () { name = "traverseEntities", path = "view", skip = false, type = "ContainerView" };


                Vim25Api.SelectionSpec[] selectionSpecArr = new Vim25Api.SelectionSpec[] { tSpec };

                Vim25Api.CreateContainerViewRequest cvReq = new Vim25Api.CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder,
                            new string[] { "ClusterComputeResource" }, true);

                // skip = true leaves the container view itself out of the results, so only the
                // objects reached through the traversal spec over its 'view' property are
                // reported.
                Vim25Api.ObjectSpec objectSpec = new Vim25Api.ObjectSpec() { obj = session.VimService.CreateContainerView(cvReq).returnval, skip = true, selectSet = selectionSpecArr };

                Vim25Api.PropertySpec propSpec = new Vim25Api.PropertySpec() { type = "ClusterComputeResource", pathSet = new string[] { "summary" } };

                Vim25Api.PropertyFilterSpec propFilterSpec = new Vim25Api.PropertyFilterSpec() { objectSet = new Vim25Api.ObjectSpec[] { objectSpec }, propSet = new Vim25Api.PropertySpec[] { propSpec } };

                // maxObjects caps each page at 100 objects; larger inventories come back in
                // several pages linked by a token.
                Vim25Api.RetrievePropertiesExRequest req = new Vim25Api.RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propFilterSpec },
                                                                                                    new Vim25Api.RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true });

                Vim25Api.RetrieveResult rslts = session.VimService.RetrievePropertiesEx(req).returnval;

                while (rslts != null)
                {
                    foreach (Vim25Api.ObjectContent oc in rslts.objects)
                    {
                        if (oc.propSet != null)
                        {
                            foreach (Vim25Api.DynamicProperty dp in oc.propSet)
                            {
                                clusters.Add(oc.obj);
                            }
                        }
                    }
                    // A null or empty token means the last page has been read; otherwise the token
                    // fetches the next page from the same property collector.
                    if (string.IsNullOrEmpty(rslts.token))
                    {
                        break;
                    }
                    rslts = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, rslts.token);
                }

                Log(logProvider, $"Returning a total of {clusters.Count} ClusterComputeResources", System.Reflection.MethodBase.GetCurrentMethod().Name);

                return clusters;

            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting clusters MORs", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                // The inner exception keeps the original cause, while the message carries only the
                // error code.
                throw new System.Exception($"ALTERR_VMWARECLUSTERHELPER_001", ex);
            }
        }

        /// <summary>
        /// Pages through cluster names and returns the first whose name equals clusterName exactly,
        /// using ordinal, case-sensitive comparison, and stops without reading later pages. For
        /// example, searching for 'Prod' will not match a cluster named 'prod'. Returns null when
        /// no cluster matches, which includes a null clusterName.
        /// </summary>
        public static Vim25Api.ManagedObjectReference GetClusterManagedObjectReferenceByClusterName(SessionManager session, string clusterName, ILogProvider logProvider = null)
        {
            try
            {
                Log(logProvider, "Getting Cluster MOR by cluster name", System.Reflection.MethodBase.GetCurrentMethod().Name);

                //Creating Container view
                Vim25Api.TraversalSpec tSpec = new Vim25Api.TraversalSpec() { name = "traverseEntities", path = "view", skip = false, type = "ContainerView" };

                Vim25Api.SelectionSpec[] selectionSpecArr = new Vim25Api.SelectionSpec[] { tSpec };

                Vim25Api.CreateContainerViewRequest cvReq = new Vim25Api.CreateContainerViewRequest(session.ServiceContent.viewManager, session.ServiceContent.rootFolder,
                            new string[] { "ClusterComputeResource" }, true);

                Vim25Api.ObjectSpec objectSpec = new Vim25Api.ObjectSpec() { obj = session.VimService.CreateContainerView(cvReq).returnval, skip = true, selectSet = selectionSpecArr };

                Vim25Api.PropertySpec propSpec = new Vim25Api.PropertySpec() { type = "ClusterComputeResource", pathSet = new string[] { "name" } };

                Vim25Api.PropertyFilterSpec propFilterSpec = new Vim25Api.PropertyFilterSpec() { objectSet = new Vim25Api.ObjectSpec[] { objectSpec }, propSet = new Vim25Api.PropertySpec[] { propSpec } };

                Vim25Api.RetrievePropertiesExRequest req = new Vim25Api.RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propFilterSpec },
                                                                                                    new Vim25Api.RetrieveOptions() { maxObjects = 100, maxObjectsSpecified = true });

                Vim25Api.RetrieveResult rslts = session.VimService.RetrievePropertiesEx(req).returnval;

                while (rslts != null)
                {
                    foreach (Vim25Api.ObjectContent oc in rslts.objects)
                    {
                        if (oc.propSet != null)
                        {
                            foreach (Vim25Api.DynamicProperty dp in oc.propSet)
                            {
                                // The pattern check skips values that are not strings, so a
                                // property returned in another form never counts as a match.
                                if (dp.val is string valStr && valStr == clusterName)
                                {
                                    Log(logProvider, $"Cluster {clusterName} found. Returning it", System.Reflection.MethodBase.GetCurrentMethod().Name);

                                    return oc.obj;
                                }
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(rslts.token))
                    {
                        break;
                    }
                    rslts = session.VimService.ContinueRetrievePropertiesEx(session.ServiceContent.propertyCollector, rslts.token);
                }

                Log(logProvider, $"Returning null as cluster was not found", System.Reflection.MethodBase.GetCurrentMethod().Name);

                return null;
            }
            catch (Exception ex)
            {
                Log(logProvider, $"An exception has occured while getting MOR of cluster: {clusterName}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                // The cluster name is appended after '|^|' so the message carries both the code
                // and the name that was searched for.
                throw new System.Exception($"ALTERR_VMWARECLUSTERHELPER_002|^|{clusterName}", ex);
            }
        }

        #endregion

        #region Logger
        /// <summary>
        /// Does nothing without a log provider. It traces the text under a label built from the
        /// full type name and the method name, and includes the exception when one is given. In an
        /// interactive process, only the text is also echoed to the console.
        /// </summary>
        private static void Log(ILogProvider logProvider, string text, string methodName, Exception ex = null)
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
            Console.WriteLine(text);
      }
      #endregion
   }
}
