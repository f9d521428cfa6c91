/*
 * Reads Windows failover-cluster and Hyper-V data through WMI: the local machine name, a cluster
 * node's state, the virtual machines on one node or on every node, the node that currently holds a
 * given VM, each node's cluster network addresses, and the cluster name. Each public method runs
 * its own ManagementObjectSearcher queries against root\MSCluster, root\cimv2 or the
 * virtualization namespace, then reads properties from the rows it gets back. Some methods wrap
 * failures in exceptions whose message is an error code. Others log failures and return a fallback
 * such as -1, an empty string or a partial list. Logging goes through the private Log helper, and
 * one static timestamp limits how often GetClusterVmsOnNode writes VM details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using static Lannoto.Providers.HyperV.Utilities.WmiNamespace;

namespace Lannoto.Providers.HyperV.Utilities
{
    public static class ClusterUtilities
    {
        /// <summary>
        /// Supplies the type part of the label that Log builds for each trace entry, so entries are
        /// tagged with this class's full name.
        /// </summary>
        private static readonly Type Type = typeof(ClusterUtilities);
        
        /// <summary>
        /// Returns the host machine name for the current node (according to the machine)
        /// </summary>
        public static string GetCurrentClusterNode()
        {
            // Stays empty when the query returns no rows, so in that case the caller gets an empty
            // name rather than an exception.
            string currentNodeName = "";

            try
            {
                ManagementObjectSearcher computerSystemSearcher
                    = new ManagementObjectSearcher("root\\cimv2", "select * from CIM_ComputerSystem");

                // Only the first CIM_ComputerSystem instance is read, because the loop breaks
                // right after taking its Name.
                foreach (ManagementObject computerSystemObject in computerSystemSearcher.Get())
                {
                    currentNodeName = computerSystemObject["Name"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any WMI failure, including a null Name, reaches the caller as this wrapper, with
                // the error code as its message and the WMI error kept as the inner exception.
                throw new Exception("ALTERR_HYPERCLUSTERUTILITIES_001", ex);
            }
            return currentNodeName;
        }

        /// <summary>
        /// Returns the State of the first MSCluster_Node whose Name matches, or -1 when nothing
        /// matches or the query fails; failures are logged and not thrown.
        /// </summary>
        public static int GetClusterNodeStatus(string node, ILogProvider logger = null)
        {
            logger = logger ?? new BlankLogProvider();

            try
            {
                // Escapes the name for the quoted WQL literal, doing backslashes before quotes so
                // that the backslash added for a quote is not doubled again; e.g. a\b' becomes
                // a\\b' and then a\\b\'.
                string escapedNode = node?.Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher computerSystemSearcher
                    = new ManagementObjectSearcher("root\\MSCluster", $"select * from MSCluster_Node WHERE Name = '{escapedNode}'");

                foreach (ManagementObject computerSystemObject in computerSystemSearcher.Get())
                {
                    Log(logger, "GetClusterNodeStatus - Node: " + node, System.Reflection.MethodBase.GetCurrentMethod().Name);

                    // Convert.ToInt32 turns a null State into 0, so a row without a State reads as
                    // 0 and not as -1.
                    var status = Convert.ToInt32(computerSystemObject["State"]);

                    Log(logger, "GetClusterNodeStatus - Status: " + status, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    return status;
                }

            }

            catch (Exception ex)
            {
                Log(logger, "Could not retrieve the Cluster Node Status",System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            // Reached both when no row matches and after a logged failure, so -1 alone does not
            // tell the caller which of the two happened.
            return -1;
        }

        /// <summary>
        /// Shared by every call to GetClusterVmsOnNode; it holds the time VM details were last
        /// written to the log, and null means they never were.
        /// </summary>
        private static DateTime? LastGetClusterVmsOnNodeLog;
        /// <summary>
        /// Lists the VMs reported by one node's virtualization namespace and tags each with that
        /// node. Unlike GetClusterVms, it rethrows a failure of the whole query.
        /// </summary>
        public static List<VirtualMachine> GetClusterVmsOnNode(string node, bool currentNode, ILogProvider logger = null)
        {
            logger = logger ?? new BlankLogProvider();
            List<VirtualMachine> clusterVms = new List<VirtualMachine>();

            try
            {
                string ns;

                // An empty node or a true currentNode selects the local namespace; otherwise the
                // namespace is reached remotely, e.g. node HV2 gives \\HV2\ followed by the
                // namespace path.
                if (node == "" | currentNode)
                    ns = string.Format(GetVirtualizationNamespace());
                else
                    ns = $@"\\{node}\{GetVirtualizationNamespace()}";

                ManagementObjectSearcher searcher
                    = new ManagementObjectSearcher(ns, "select * from msvm_computersystem");
                searcher.Options.Timeout = new TimeSpan(0,5,0);// Wait up to 5 minutes to retrieve VMs from Hyper-V. Fail and Exception after that.

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        string elementName = queryObj["ElementName"].ToString();
                        string name = queryObj["Name"].ToString(); // System id

                        // Skips the row whose Name equals the node name, which is the host's own
                        // entry; the comparison ignores case, so hv2 and HV2 match.
                        if (!node.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Throttles detail logging to at most once an hour across calls,
                                // e.g. logging at 10:00 sets the stamp, and rows seen before 11:00
                                // add no log lines.
                                if(!LastGetClusterVmsOnNodeLog.HasValue || LastGetClusterVmsOnNodeLog.Value < DateTime.Now.AddHours(-1))
                                {
                                    Log(logger, "GetClusterVMs - elementName: " + elementName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    Log(logger, "GetClusterVMs - name: " + name, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    LastGetClusterVmsOnNodeLog = DateTime.Now;
                                }
                            }
                            catch (Exception) { }
                            // The win32 calls this "VM" as the "root" partition but it is not a VM,
                            // so we need to skip it.

                            clusterVms.Add(new VirtualMachine()
                            {
                                VirtualMachineSystemId = name,
                                VirtualMachineName = elementName,
                                LastKnowNodeCache = node,
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable row is logged and skipped, so the remaining VMs are still
                        // returned.
                        Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // The node name follows the |^| separator, e.g. node HV2 gives
                // ALTERR_HYPERCLUSTERUTILITIES_002|^|HV2, after the error has been logged.
                throw new Exception("ALTERR_HYPERCLUSTERUTILITIES_002|^|" + node, ex);
            }

            return clusterVms;
        }

        /// <summary>
        /// Gathers VMs from every cluster node. WMI failures at any stage are logged rather than
        /// thrown, so the result may be partial or empty.
        /// </summary>
        public static List<VirtualMachine> GetClusterVms(string currentClusterNode, ILogProvider logger = null)
        {
            logger = logger ?? new BlankLogProvider();

            List<string> nodes = new List<string>();
            List<VirtualMachine> listVirtualMachines = new List<VirtualMachine>();

            try
            {
                ManagementObjectSearcher nodeSearcher
                    = new ManagementObjectSearcher("root\\MSCluster", "select * from MSCluster_Node");

                // Collects each node's Name; a row whose Name can't be read is logged and left
                // out.
                foreach (ManagementObject nodesObject in nodeSearcher.Get())
                {
                    try
                    {
                        string computerName = nodesObject["Name"].ToString();
                        nodes.Add(computerName);
                    }
                    catch (Exception ex)
                    {
                        Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed node query is only logged, and any names collected before the failure
                // are still used below.
                Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            // Add an empty string for a single-node cluster
            if (nodes.Count == 0)
                nodes.Add("");

            foreach(string nodeName in nodes)
            {
                try
                {
                    string ns;

                    // The empty sentinel and the caller's own node both use the local namespace;
                    // other nodes are queried remotely by name.
                    if (nodeName == "" || nodeName.Equals(currentClusterNode, StringComparison.OrdinalIgnoreCase))
                        ns = string.Format(GetVirtualizationNamespace());
                    else
                        ns = $@"\\{nodeName}\{GetVirtualizationNamespace()}";

                    ManagementObjectSearcher searcher
                        = new ManagementObjectSearcher(ns, "select * from msvm_computersystem");

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        try
                        {
                            string elementName = queryObj["ElementName"].ToString();
                            string name = queryObj["Name"].ToString(); // System id

                            // Skips the host's own instance, whose Name equals the node name; for
                            // the "" single-node case the local machine name is compared instead.
                            if (!(nodeName == "" ? Environment.MachineName : nodeName).Equals(name, StringComparison.OrdinalIgnoreCase))
                            {
                                // These details are logged for every VM found, without the hourly
                                // limit used in GetClusterVmsOnNode.
                                Log(logger, "GetClusterVMs - elementName: " + elementName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                Log(logger, "GetClusterVMs - name: " + name, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                // The win32 calls this "VM" as the "root" partition but it is not a VM,
                                // so we need to skip it.

                                listVirtualMachines.Add(new VirtualMachine()
                                {
                                    VirtualMachineSystemId = name,
                                    VirtualMachineName = elementName,
                                    LastKnowNodeCache = nodeName,
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                        }
                    }
                
                }
                catch (Exception ex)
                {
                    // A node that can't be queried is logged and skipped, so the VMs of the other
                    // nodes are still returned.
                    Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                }
            }
            return listVirtualMachines;
        }

        /// <summary>
        /// Returns the cluster node on which the target VM is currently active.
        /// </summary>
        private static string GetClusterNodesAndTheirVMsFor2008(ILogProvider logger, string targetVirtualMachineSystemId)
        {
            // Resolves the node in two passes: it first maps cluster node-to-active-group pairs,
            // then finds the resource whose VmID matches and looks up its trimmed name in that
            // map.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\MSCluster", "select * from MSCluster_NodeToActiveGroup");
                var dicNodeToGroup = new Dictionary<string, string>();

                foreach (ManagementObject nodeToGroupObject in searcher.Get())
                {
                    string group = nodeToGroupObject["GroupComponent"].ToString();
                    string node = nodeToGroupObject["PartComponent"].ToString();

                    // Keeps only the text between the first and last double quote of the WMI
                    // reference, e.g. MSCluster_Node.Name="HV1" yields HV1.
                    group = group.Substring(group.IndexOf("\"") + 1);
                    group = group.Substring(0, group.LastIndexOf("\""));

                    node = node.Substring(node.IndexOf("\"") + 1);
                    node = node.Substring(0, node.LastIndexOf("\""));

                    // The first pair seen for a key wins, and later pairs with the same key are
                    // ignored, so Add never throws on duplicates.
                    if (!dicNodeToGroup.ContainsKey(node))
                    {
                        dicNodeToGroup.Add(node, group);
                    }
                }

                ManagementObjectSearcher resourceSearcher = new ManagementObjectSearcher(@"root\MSCluster", "select * from MSCluster_Resource");

                foreach (ManagementObject resourceObj in resourceSearcher.Get())
                {
                    // A resource without a readable VmID or Name throws here, and the empty catch
                    // skips it so the scan goes on.
                    try
                    {
                        string vmId = ((ManagementBaseObject)resourceObj["PrivateProperties"]).Properties["VmID"].Value.ToString().ToLower();
                        string group = resourceObj["Name"].ToString();
                        string type = resourceObj["Type"].ToString();


                        if (vmId.Equals(targetVirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                        {
                            // Strips a leading type name from the resource name, e.g. type Virtual
                            // Machine and name Virtual Machine VM1 leave VM1.
                            if (group.StartsWith(type))
                            {
                                group = group.Substring(type.Length).Trim();
                            }
                            // If the trimmed name is not a key, the scan goes on to later
                            // resources instead of returning.
                            if (dicNodeToGroup.ContainsKey(group))
                                return dicNodeToGroup[group]; // The Node where this VM is currently running.

                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
            // An empty string means that no resource matched or that the lookup failed; the two
            // cases look the same to the caller.
            return string.Empty;
        }

        /// <summary>
        /// Returns the cluster node that owns the target VM.
        /// </summary>
        private static string GetClusterNodeOfTargetVirtualMachineSystemIdFor2012(ILogProvider logger, string targetVirtualMachineSystemId)
        {
            var resourceSearcher = new ManagementObjectSearcher(@"root\MSCluster", "select * from MSCluster_Resource");
            try
            {
                foreach (ManagementObject resourceObject in resourceSearcher.Get())
                {
                    try
                    {
                        string vmId = ((ManagementBaseObject)resourceObject["PrivateProperties"]).Properties["VmID"].Value.ToString()
                            .ToLower();
                        resourceObject["Name"].ToString();
                        // OwnerNode is read for every resource before the ID check, so a resource
                        // lacking it is skipped by the empty catch even if its VmID would match.
                        string owningHostStr = resourceObject["OwnerNode"].ToString();
                        resourceObject["Type"].ToString();

                        if (vmId.Equals(targetVirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                        {
                            // The first resource with a matching VmID decides the result, and
                            // later ones are not examined.
                            return owningHostStr; // The Node where this VM is currently running.
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Log(logger, ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        public static string GetClusterNodesAndVms(ILogProvider logger, string targetVirtualMachineSystemId)
        {
            // Windows 2012 or later reads OwnerNode straight from the resource; older systems fall
            // back to the node-to-active-group join.
            return OsEnvironmentHelper.IsWindows2012OrAbove(EnvironmentInfo.Version)
                ? GetClusterNodeOfTargetVirtualMachineSystemIdFor2012(logger, targetVirtualMachineSystemId)
                : GetClusterNodesAndTheirVMsFor2008(logger, targetVirtualMachineSystemId);
        }

        /// <summary>
        /// Fetches the list of addresses that the cluster has registered internally (cluster network addresses)
        /// </summary>
        public static Dictionary<string, List<string>> GetClusterNodes(ILogProvider logger = null)
        {
            logger = logger ?? new BlankLogProvider();
            // Keys are the node names reported by the network interfaces, and values hold every
            // IPv4 then IPv6 address gathered for that node.
            var clusterAddresses = new Dictionary<string, List<string>>(); // {Node, IpAddressList}
            try
            {
                // Only networks whose Role equals 3 are examined; the using blocks dispose each
                // searcher after its loop.
                using (var managementObjectSearcher = new ManagementObjectSearcher(@"root\MSCluster", @"SELECT * FROM MSCluster_Network where Role=3"))
                {
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        // The network object's string form is its WMI path, which fills the
                        // ASSOCIATORS OF clause to fetch that network's interfaces.
                        using (ManagementObjectSearcher cs1 = new ManagementObjectSearcher(@"root\MSCluster",
                            @"Associators of {" + managementObject + @"} where ResultClass = MSCluster_NetworkInterface AssocClass = MSCluster_NetworkToNetworkInterface"))
                        {
                            foreach (ManagementObject singleManagementObject in cs1.Get())
                            {
                                string node = singleManagementObject["Node"].ToString();
                                // get nodes
                                List<string> addressList;
                                // A node with interfaces on several networks reuses one list, e.g.
                                // one IPv4 address on each of two networks leaves two entries.
                                if (clusterAddresses.ContainsKey(node))
                                {
                                    addressList = clusterAddresses[node];
                                    Log(logger, $"Added {addressList.Count} IPs to Existing Node: {node}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                                else
                                {
                                    addressList = new List<string>();
                                    clusterAddresses.Add(node, addressList);
                                    Log(logger, $"Added New Node: {node}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                                // Cast
                                string[] ipAdressesv4 = (string[])singleManagementObject["IPv4Addresses"] ?? new string[0];
                                string[] ipAdressesv6 = (string[])singleManagementObject["IPv6Addresses"] ?? new string[0];
                                // Arrays missing from the interface have already been replaced by
                                // empty ones, so AddRange never receives null.
                                addressList.AddRange(ipAdressesv4);
                                foreach (var address in ipAdressesv4)
                                {
                                    Log(logger, $"Added IPv4: {address} to {node}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                                addressList.AddRange(ipAdressesv6);
                                foreach (var address in ipAdressesv6)
                                {
                                    Log(logger, $"Added IPv6: {address} to {node}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                            }
                        }
                    }
                }
                return clusterAddresses;
            }
            catch (Exception ex) // Should only happen when not actually a cluster, when this is called.
            {
                Log(logger, "An exception has occured while retrieving cluster nodes", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
            // On failure this returns whatever nodes and addresses were gathered before the error,
            // not an empty dictionary.
            return clusterAddresses;
        }

        /// <summary>
        /// This function is capable of finding which cluster a host belongs to (by querying the cluster WMI namespace of the local host).
        /// </summary>
        /// <returns>Cluster name, or "" if none was found</returns>
        public static string GetClusterName()
        {

            try
            {
                ManagementObjectSearcher clusterSearcher
                  = new ManagementObjectSearcher("root\\MSCluster", "select * from MSCluster_Cluster");

                // Returns the first cluster row with a non-empty Name; rows with empty names are
                // passed over.
                foreach (ManagementObject clusterObject in clusterSearcher.Get())
                {
                    try
                    {
                        string currentClusterName = clusterObject["Name"].ToString();
                        if (currentClusterName != "")
                            return currentClusterName;
                    }
                    catch (Exception ex)
                    {
                        // This inner wrapper is itself caught below, so callers see code 005 with
                        // this 004 exception as its inner exception.
                        throw new Exception("ALTERR_HYPERCLUSTERUTILITIES_004", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_HYPERCLUSTERUTILITIES_005", ex);
            }

            // Reached when the query returns no rows or only rows with empty names.
            return "";
        }

        private static void Log(ILogProvider logProvider, string text, string methodName, Exception ex = null)
        {
            // Needed because GetClusterNodesAndVms passes its logger through unchanged, so it can
            // be null here, unlike in the methods that substitute BlankLogProvider.
            if (logProvider == null) return;
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type.ToString(), methodName), text, ex);
            }

            // In an interactive session the text is also echoed to the console, without the
            // exception details.
            if (Environment.UserInteractive) Console.WriteLine(text);
        }

    }
}
