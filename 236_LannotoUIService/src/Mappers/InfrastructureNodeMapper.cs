/*
 * Converts host-management summaries and virtual machine briefs into flat tree nodes, where each
 * node names its parent by id and "#" marks a top-level node. The two Map overloads build the
 * individual nodes, with labels HTML-encoded into text and kept raw in originalText. AddRoots must
 * run after every node is in the list: it adds a single root node, adds one platform node per
 * platform that has nodes, and moves each top-level node of that platform under its platform node.
 * MapIcon supplies the icon classes for all of them, with a failed or warning status taking
 * priority over the node type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class InfrastructureNodeMapper
    {
        /// <summary>
        /// An empty or null ParentId becomes "#", so the node stays top-level until AddRoots hangs
        /// it under its platform node. Only vCenter nodes get their encoded label wrapped, e.g.
        /// label "Lab" gives the text "vCenter (Lab)". The status is passed to MapIcon, so a failed
        /// or warning summary shows a warning icon instead of its type icon.
        /// </summary>
        internal static InfrastructureNodeBrief Map(InfrastructureSummary summary)
        {
            return new InfrastructureNodeBrief
            {
                id = summary.Id,
                parent = string.IsNullOrEmpty(summary.ParentId) ? "#" : summary.ParentId,
                text = summary.NodeType == NodeType.vCenter ? string.Format("vCenter ({0})", WebUtility.HtmlEncode(summary.Label)) : WebUtility.HtmlEncode(summary.Label),
                originalText = summary.Label,
                nodeType = (int) summary.NodeType,
                platform = (int) summary.Platform,
                icon = MapIcon(summary.NodeType, (int) summary.Platform, summary.Status),
                virtualMachineSystemId = null,
                clusterId = summary.ClusterId,
                hostId = summary.HostId
            };
        }

        /// <summary>
        /// The id joins the system id and cluster id with an underscore, e.g. "vm7" in cluster "c2"
        /// gives "vm7_c2", so the same machine listed under two clusters yields two distinct ids.
        /// The name is encoded before being wrapped in the span, and MapIcon is called without a
        /// status, so it gets the type icon unless the enum's zero value is Failed or Warning.
        /// </summary>
        internal static InfrastructureNodeBrief Map(SummaryVirtualMachineBrief summaryVirtualMachineBrief, string parentId, int platform)
        {
            return new InfrastructureNodeBrief
            {
                id = string.Format("{0}_{1}", summaryVirtualMachineBrief.VirtualMachineSystemId, summaryVirtualMachineBrief.ClusterId),
                parent = string.IsNullOrEmpty(parentId) ? "#" : parentId,
                text = string.Format("<span class='text-semibold'>{0}</span>", WebUtility.HtmlEncode(summaryVirtualMachineBrief.VirtualMachineName)),
                originalText = summaryVirtualMachineBrief.VirtualMachineName,
                nodeType = (int) NodeType.VirtualMachine,
                platform = platform,
                icon = MapIcon(NodeType.VirtualMachine, platform),
                virtualMachineSystemId = summaryVirtualMachineBrief.VirtualMachineSystemId,
                clusterId = summaryVirtualMachineBrief.ClusterId,
                hostId = summaryVirtualMachineBrief.HostId
            };
        }

        /// <summary>
        /// Mutates the given list and returns that same list. The disable flag only sets the state
        /// of the nodes added here; mapped nodes keep whatever state they had.
        /// </summary>
        internal static List<InfrastructureNodeBrief> AddRoots(List<InfrastructureNodeBrief> infrastructureTree,
            string hyperVId, string vmWareId, bool disable)
        {
            // The root is added first with platform All, so it never matches the HyperV or VMWare
            // checks below and is never reparented.
            infrastructureTree.Add(new InfrastructureNodeBrief
            {
                id = UiStrings.str_Root_Infrastructure_Id,
                parent = "#",
                text = UiStrings.str_Root_Infrastructure_Text,
                originalText = UiStrings.str_Root_Infrastructure_Text,
                nodeType = (int) NodeType.Root,
                platform = (int) InfrastructurePlatform.All,
                icon = MapIcon(NodeType.Root, (int) InfrastructurePlatform.All),
                virtualMachineSystemId = null,
                clusterId = null,
                state = new InfrastructureNodeStateBrief
                {
                    disabled = disable
                }
            });
            // Example: one HyperV node with parent "#" and one with parent "host1" gives only the
            // first a parent of hyperVId; then the HyperV platform node is added under the root.
            if (infrastructureTree.Any(x => x.platform == (int) InfrastructurePlatform.HyperV))
            {
                // Setting parent inside the loop is allowed because the loop adds and removes
                // nothing; the platform node is added only after the loop, so the query never sees
                // it.
                foreach (
                    var infrastructureNodeBrief in
                        infrastructureTree.Where(
                            node => node.platform == (int)InfrastructurePlatform.HyperV && node.parent == "#"))
                {
                    infrastructureNodeBrief.parent = hyperVId;
                }
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = hyperVId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Hyper_v,
                    originalText = UiStrings.str_Hyper_v,
                    nodeType = (int) NodeType.Platform,
                    platform = (int) InfrastructurePlatform.HyperV,
                    icon = MapIcon(NodeType.Platform, (int) InfrastructurePlatform.HyperV),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief
                    {
                        disabled = disable
                    }
                });
            }
            if (infrastructureTree.Any(x => x.platform == (int) InfrastructurePlatform.VMWare))
            {
                foreach (
                    var infrastructureNodeBrief in
                        infrastructureTree.Where(
                            node => node.platform == (int) InfrastructurePlatform.VMWare && node.parent == "#"))
                {
                    infrastructureNodeBrief.parent = vmWareId;
                }
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = vmWareId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Vmware,
                    originalText = UiStrings.str_Vmware,
                    nodeType = (int) NodeType.Platform,
                    platform = (int) InfrastructurePlatform.VMWare,
                    icon = MapIcon(NodeType.Platform, (int) InfrastructurePlatform.VMWare),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief
                    {
                        disabled = disable
                    }
                });
            }
            return infrastructureTree;
        }

        /// <summary>
        /// Status is checked before the node type, so Failed or Warning overrides every type icon,
        /// including Root. Callers that leave status out pass the enum's zero value.
        /// </summary>
        internal static string MapIcon(NodeType nodeType, int platform, InfrastructureStatus status = 0)
        {
            if (status == InfrastructureStatus.Failed)
            {
                return "fa-lg fa fa-warning text-danger";
            }
            if (status == InfrastructureStatus.Warning)
            {
                return "fa-lg fa fa-warning text-warning";
            }
            if (nodeType == NodeType.Root)
            {
                return "fa-2x fa fa-sitemap";
            }
            switch (nodeType)
            {
                case NodeType.Unknown:
                    return "fa-lg fa fa-question-circle";
                case NodeType.vCenter:
                    return "fa-lg fa fa-globe";
                case NodeType.Folder:
                    return "fa-lg fa fa-folder";
                case NodeType.DataCenter:
                    return "fa-lg fa fa-building";
                case NodeType.Cluster:
                    return "fa-lg fa fa-cubes";
                case NodeType.ResourcePool:
                    return "fa-lg fa fa-th-list";
                case NodeType.VirtualMachine:
                    return "fa-lg fa-lg fa fa-desktop";
                // Any platform value other than HyperV, including All, gets the VMware icon class.
                case NodeType.Platform:
                    if (platform == (int)InfrastructurePlatform.HyperV)
                    {
                        return "fa-lg fa fa-windows";
                    }
                    return "fa-lg fa fo-vmware";
                default:
                    return "fa-lg fa fa-question-circle";
            }
        }
    }
}
