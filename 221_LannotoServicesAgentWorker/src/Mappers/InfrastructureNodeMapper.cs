/*
 * Converts infrastructure summaries and virtual machine briefs into flat InfrastructureNodeBrief
 * records that form a tree through id and parent links, with "#" marking a node that has no
 * parent. The Map overloads build the individual nodes. Each one HTML-encodes the label for
 * display, keeps the raw label in originalText and picks its icon through MapIcon. AddRoots then
 * runs over the finished list. It adds one infrastructure root plus one group node for each
 * platform present, and hangs the top-level nodes of that platform under their group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Resources.Strings;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class InfrastructureNodeMapper
    {
        /// <summary>
        /// Site nodes are shown as "vCenter (label)", and other kinds show just the encoded label,
        /// so a label "A&amp;B" becomes "A&amp;amp;B" while originalText stays "A&amp;B". A null or
        /// empty ParentId yields "#", which leaves the node for AddRoots to re-parent. The icon
        /// reflects the summary's status as well as its node type.
        /// </summary>
        internal static InfrastructureNodeBrief Map(InfrastructureSummary summary)
        {
            return new InfrastructureNodeBrief
            {
                id = summary.Id,
                parent = string.IsNullOrEmpty(summary.ParentId) ? "#" : summary.ParentId,
                text = summary.NodeType == NodeType.Site
                    ? string.Format("vCenter ({0})", WebUtility.HtmlEncode(summary.Label))
                    : WebUtility.HtmlEncode(summary.Label),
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
        /// The id joins system id and cluster id with an underscore, e.g. "101_c1", so the same VM
        /// system id under two clusters gives two different node ids. For Proxmox hosts the system
        /// id is put before the name, giving "101 - web". That text is encoded before it is wrapped
        /// in the span, so only the span tag stays markup. The platform comes from the caller, not
        /// from the brief.
        /// </summary>
        internal static InfrastructureNodeBrief Map(SummaryVirtualMachineBrief summaryVirtualMachineBrief,
            string parentId,
            int platform)
        {
            return new InfrastructureNodeBrief
            {
                id = string.Format("{0}_{1}", summaryVirtualMachineBrief.VirtualMachineSystemId,
                    summaryVirtualMachineBrief.ClusterId),
                parent = string.IsNullOrEmpty(parentId) ? "#" : parentId,
                text = string.Format("<span class='text-semibold'>{0}</span>",
                    WebUtility.HtmlEncode(summaryVirtualMachineBrief.HostType == (int) HostType.Proxmox
                        ? $"{summaryVirtualMachineBrief.VirtualMachineSystemId} - {summaryVirtualMachineBrief.VirtualMachineName}"
                        : summaryVirtualMachineBrief.VirtualMachineName)),
                originalText = summaryVirtualMachineBrief.VirtualMachineName,
                nodeType = (int)NodeType.VirtualMachine,
                platform = platform,
                icon = MapIcon(NodeType.VirtualMachine, platform),
                virtualMachineSystemId = summaryVirtualMachineBrief.VirtualMachineSystemId,
                clusterId = summaryVirtualMachineBrief.ClusterId,
                hostId = summaryVirtualMachineBrief.HostId
            };
        }

        /// <summary>
        /// Field for field the same mapping as the overload above, applied to SummaryVMBaseBrief.
        /// Both give identical nodes for identical values, so a change made to one leaves them out
        /// of step unless it is repeated here.
        /// </summary>
        internal static InfrastructureNodeBrief Map(SummaryVMBaseBrief summaryVirtualMachineBrief,
            string parentId,
            int platform)
        {
            return new InfrastructureNodeBrief
            {
                id = string.Format("{0}_{1}", summaryVirtualMachineBrief.VirtualMachineSystemId,
                    summaryVirtualMachineBrief.ClusterId),
                parent = string.IsNullOrEmpty(parentId) ? "#" : parentId,
                text = string.Format("<span class='text-semibold'>{0}</span>",
                    WebUtility.HtmlEncode(summaryVirtualMachineBrief.HostType == (int) HostType.Proxmox
                        ? $"{summaryVirtualMachineBrief.VirtualMachineSystemId} - {summaryVirtualMachineBrief.VirtualMachineName}"
                        : summaryVirtualMachineBrief.VirtualMachineName)),
                originalText = summaryVirtualMachineBrief.VirtualMachineName,
                nodeType = (int)NodeType.VirtualMachine,
                platform = platform,
                icon = MapIcon(NodeType.VirtualMachine, platform),
                virtualMachineSystemId = summaryVirtualMachineBrief.VirtualMachineSystemId,
                clusterId = summaryVirtualMachineBrief.ClusterId,
                hostId = summaryVirtualMachineBrief.HostId
            };
        }

        /// <summary>
        /// Changes the given list in place and returns that same instance. The disable flag is set
        /// only on the root and the platform group nodes added here, never on the nodes the caller
        /// mapped. Call it after all nodes are in the list, since only nodes already present are
        /// re-parented.
        /// </summary>
        internal static List<InfrastructureNodeBrief> AddRoots(
            List<InfrastructureNodeBrief> infrastructureTree,
            string hyperVId,
            string vmWareId,
            string proxmoxId,
            bool disable)
        {
            infrastructureTree.Add(new InfrastructureNodeBrief
            {
                id = UiStrings.str_Root_Infrastructure_Id,
                parent = "#",
                text = UiStrings.str_Root_Infrastructure_Text,
                originalText = UiStrings.str_Root_Infrastructure_Text,
                nodeType = (int)NodeType.Infrastructure,
                platform = (int)Vmb.SharedContracts.Data.Config.HostType.Unknown,
                icon = MapIcon(NodeType.Infrastructure, (int)Vmb.SharedContracts.Data.Config.HostType.Unknown),
                virtualMachineSystemId = null,
                clusterId = null,
                state = new InfrastructureNodeStateBrief { disabled = disable }
            });

            // A group node is added only when at least one node of that platform exists, so a tree
            // holding only VMware hosts gets no Hyper-V or Proxmox branch.
            if (infrastructureTree.Any(x => x.platform == (int)Vmb.SharedContracts.Data.Config.HostType.HyperV))
            {
                // Only nodes still at top level ("#") move under the group. Nodes with a real
                // parent keep it, so a host mapped with parent "#" ends up under hyperVId while
                // its VMs stay under the host.
                foreach (InfrastructureNodeBrief node in
                    infrastructureTree.Where(node => node.platform == (int)Vmb.SharedContracts.Data.Config.HostType.HyperV
                    && node.parent == "#"))
                {
                    node.parent = hyperVId;
                }
                // The group's parent is the root id, not "#", so a later platform pass never moves
                // it.
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = hyperVId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Hyper_v,
                    originalText = UiStrings.str_Hyper_v,
                    nodeType = (int)NodeType.Infrastructure,
                    platform = (int)Vmb.SharedContracts.Data.Config.HostType.HyperV,
                    icon = MapIcon(NodeType.Infrastructure, (int)Vmb.SharedContracts.Data.Config.HostType.HyperV),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief { disabled = disable }
                });
            }

            // The same check, re-parent and add steps as for Hyper-V, keyed on VmWare and
            // vmWareId.
            if (infrastructureTree.Any(x => x.platform == (int)Vmb.SharedContracts.Data.Config.HostType.VmWare))
            {
                foreach (InfrastructureNodeBrief node in
                    infrastructureTree.Where(node => node.platform == (int)Vmb.SharedContracts.Data.Config.HostType.VmWare
                    && node.parent == "#"))
                {
                    node.parent = vmWareId;
                }

                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = vmWareId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Vmware,
                    originalText = UiStrings.str_Vmware,
                    nodeType = (int)NodeType.Infrastructure,
                    platform = (int)Vmb.SharedContracts.Data.Config.HostType.VmWare,
                    icon = MapIcon(NodeType.Infrastructure, (int)Vmb.SharedContracts.Data.Config.HostType.VmWare),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief { disabled = disable }
                });
            }
            
            // The same steps again for Proxmox, using proxmoxId as the group id.
            if (infrastructureTree.Any(x => x.platform == (int)Vmb.SharedContracts.Data.Config.HostType.Proxmox))
            {
                foreach (InfrastructureNodeBrief node in
                    infrastructureTree.Where(node => node.platform == (int)Vmb.SharedContracts.Data.Config.HostType.Proxmox
                        && node.parent == "#"))
                {
                    node.parent = proxmoxId;
                }
                infrastructureTree.Add(new InfrastructureNodeBrief
                {
                    id = proxmoxId,
                    parent = UiStrings.str_Root_Infrastructure_Id,
                    text = UiStrings.str_Proxmox,
                    originalText = UiStrings.str_Proxmox,
                    nodeType = (int)NodeType.Infrastructure,
                    platform = (int)Vmb.SharedContracts.Data.Config.HostType.Proxmox,
                    icon = MapIcon(NodeType.Infrastructure, (int)Vmb.SharedContracts.Data.Config.HostType.Proxmox),
                    virtualMachineSystemId = null,
                    clusterId = null,
                    state = new InfrastructureNodeStateBrief { disabled = disable }
                });
            }

            return infrastructureTree;
        }

        /// <summary>
        /// The status check comes first, so an Unknown or Orphan node shows a warning icon whatever
        /// its kind. Platform and VM nodes use the default Normal status and never get a warning.
        /// </summary>
        internal static string MapIcon(NodeType nodeType, int platform, InfrastructureStatus status = InfrastructureStatus.Normal)
        {
            // Unknown status is tested before Orphan and before any node type, so it always gives
            // the red warning icon.
            if (status == InfrastructureStatus.Unknown)
                return "fa-lg fa fa-warning text-danger";

            if (status == InfrastructureStatus.Orphan)
                return "fa-lg fa fa-warning text-warning";

            // Every Infrastructure node, the root and each platform group alike, gets the sitemap
            // icon here, whatever the platform argument is.
            if (nodeType == NodeType.Infrastructure)
                return "fa-2x fa fa-sitemap";

            // The remaining types each map to one icon. A type not listed falls through to the
            // question-circle default, the same icon that NodeType.Unknown gets.
            switch (nodeType)
            {
                case NodeType.Unknown:
                    return "fa-lg fa fa-question-circle";
                case NodeType.Site:
                    return "fa-lg fa fa-globe";
                case NodeType.Datacenter:
                    return "fa-lg fa fa-folder";
                case NodeType.VCenter:
                    return "fa-lg fa fa-building";
                case NodeType.Cluster:
                    return "fa-lg fa fa-cubes";
                case NodeType.Host:
                    return "fa-lg fa fa-th-list";
                case NodeType.VirtualMachine:
                    return "fa-lg fa-lg fa fa-desktop";
                case NodeType.Infrastructure:
                    switch (platform)
                    {
                        case 4:
                            return "fa-lg fa fon-proxmox";
                        case 1:
                            return "fa-lg fa fa-windows";
                        default:
                            return "fa-lg fa fo-vmware";
                    }
                default:
                    return "fa-lg fa fa-question-circle";
            }
        }
    }
}
