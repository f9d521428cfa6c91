/*
 * Builds the flat list of tree nodes that the user interface shows for the virtualization
 * infrastructure. Each node names its parent by id, and "#" marks a top-level node. Infrastructure
 * summaries and virtual machine briefs are each mapped to one node. AddRoots then runs on the
 * finished list: it adds a single root, adds one platform node per platform present, and moves
 * top-level nodes under their platform. MapIcon picks the icon classes for every node, and a
 * failed or stale status overrides the node type.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class InfrastructureNodeMapper
    {
        /// <summary>
        /// The label is HTML-encoded in text, which is shown as markup, while originalText keeps
        /// the raw label. A vCenter label is wrapped, so "lab" gives "vCenter (lab)". A null or
        /// empty ParentId becomes "#" so AddRoots can later re-parent the node. The status goes to
        /// MapIcon so that failed or stale nodes get a warning icon.
        /// </summary>
        internal static InfrastructureNodeBrief Map(InfrastructureSummary summary)
        {
            return new InfrastructureNodeBrief
            {
                id = summary.Id,
                parent = string.IsNullOrEmpty(summary.ParentId) ? "#" : summary.ParentId,
                text = summary.NodeType == NodeType.vCenter
                    ? $"vCenter ({System.Net.WebUtility.HtmlEncode(summary.Label)})"
                    : System.Net.WebUtility.HtmlEncode(summary.Label),
                originalText = summary.Label,
                nodeType = (int)summary.NodeType,
                platform = (int)summary.Platform,
                icon = MapIcon(summary.NodeType, (int)summary.Platform, summary.Status),
                virtualMachineSystemId = null,
                clusterId = summary.ClusterId,
                hostId = summary.HostId
            };
        }
        /// <summary>
        /// The id joins the VM system id and cluster id with an underscore, so "vm42" and "c7" give
        /// "vm42_c7"; the same VM under two clusters therefore gets two distinct ids. The name is
        /// encoded before being wrapped in a bold span. MapIcon gets its default OK status, so
        /// these nodes always show the desktop icon.
        /// </summary>
        internal static InfrastructureNodeBrief Map(SummaryVirtualMachineBrief summaryVirtualMachineBrief, string parentId, int platform)
        {
            return new InfrastructureNodeBrief
            {
                id = $"{summaryVirtualMachineBrief.VirtualMachineSystemId}_{summaryVirtualMachineBrief.ClusterId}",
                parent = string.IsNullOrEmpty(parentId) ? "#" : parentId,
                text = $"<span class='text-semibold'>{System.Net.WebUtility.HtmlEncode(summaryVirtualMachineBrief.VirtualMachineName)}</span>",
                originalText = summaryVirtualMachineBrief.VirtualMachineName,
                nodeType = (int)NodeType.Vm,
                platform = platform,
                icon = MapIcon(NodeType.Vm, platform),
                virtualMachineSystemId = summaryVirtualMachineBrief.VirtualMachineSystemId,
                clusterId = summaryVirtualMachineBrief.ClusterId,
                hostId = summaryVirtualMachineBrief.HostId
            };
        }
        /// <summary>
        /// Mutates and returns the same list it is given. Call it after every summary and VM node
        /// is added, because the "#" re-parenting only sees nodes already in the list. The root
        /// keeps parent "#" and has platform Root, so neither platform loop moves it. The disable
        /// flag is set only on the root and platform nodes.
        /// </summary>
        internal static List<InfrastructureNodeBrief> AddRoots(List<InfrastructureNodeBrief> infrastructureTree, string hyperVId, string vmWareId, bool disable)
        {
            infrastructureTree.Add(new InfrastructureNodeBrief
            {
                id = UiStrings.str_Root_Infrastructure_Id,
                parent = "#",
                text = UiStrings.str_Root_Infrastructure_Text,
                originalText = UiStrings.str_Root_Infrastructure_Text,
                nodeType = (int)NodeType.Root,
                platform = (int)Platform.Root,
                icon = MapIcon(NodeType.Root, (int)Platform.Root),
                virtualMachineSystemId = null,
                clusterId = null,
                state = new InfrastructureNodeStateBrief
                {
                    disabled = disable
                }
            });

            if (infrastructureTree.Any(x => x.platform == (int)Platform.HyperV))
            {
                // Top-level Hyper-V nodes move under the Hyper-V platform node. That node is added
                // after this loop, so its own parent (the root) is never rewritten.
                foreach (var node in infrastructureTree.Where(node => node.platform == (int)Platform.HyperV && node.parent == "#")) { node.parent = hyperVId; }
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = hyperVId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Hyper_v,
                    originalText = UiStrings.str_Hyper_v,
                    nodeType = (int)NodeType.VirtualizationPlatform,
                    platform = (int)Platform.HyperV,
                    icon = MapIcon(NodeType.VirtualizationPlatform, (int)Platform.HyperV),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief
                    {
                        disabled = disable
                    }
                });
            }

            // Same steps for VMware. The Hyper-V platform node carries platform HyperV and is not
            // touched by this check or loop.
            if (infrastructureTree.Any(x => x.platform == (int)Platform.VMware))
            {
                foreach (var node in infrastructureTree.Where(node => node.platform == (int)Platform.VMware && node.parent == "#")) { node.parent = vmWareId; }
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = vmWareId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Vmware,
                    originalText = UiStrings.str_Vmware,
                    nodeType = (int)NodeType.VirtualizationPlatform,
                    platform = (int)Platform.VMware,
                    icon = MapIcon(NodeType.VirtualizationPlatform, (int)Platform.VMware),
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
        /// Checks run in order: status first, then Root, then the type switch. A Failed or Stale
        /// status wins even for the root. The default status of OK means callers that pass no
        /// status always get the type-based icon.
        /// </summary>
        internal static string MapIcon(NodeType nodeType, int platform, InfrastructureStatus status = InfrastructureStatus.OK)
        {
            if (status == InfrastructureStatus.Failed)
            {
                return "fa-lg fa fa-warning text-danger";
            }
            if (status == InfrastructureStatus.Stale)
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

                case NodeType.Datacenter:
                    return "fa-lg fa fa-building";

                case NodeType.ComputingResource:
                    return "fa-lg fa fa-cubes";

                case NodeType.Cluster:
                    return "fa-lg fa fa-th-list";

                case NodeType.Vm:
                    return "fa-lg fa-lg fa fa-desktop";

                // Any platform value other than Hyper-V, VMware included, gets the VMware icon
                // class.
                case NodeType.VirtualizationPlatform:
                    return platform == (int)Platform.HyperV
                        ? "fa-lg fa fa-windows"
                        : "fa-lg fa fo-vmware";

                default:
                    return "fa-lg fa fa-question-circle";

            }
        }
    }
}
