namespace Lannoto.Providers.Notifications.Templates
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lannoto.Contracts.Data.Notifications;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;

    /// <summary>
    /// The body of the daily report: a row per configured VM with its last backup and offsite
    /// copy (a result older than oldBackup shows as more than a day ago), notices for
    /// disconnected hosts and immutability issues, then the error and restore rows built before.
    /// </summary>
    public class ConfiguredVirtualMachineStatus : TextTemplateBase
    {
        private readonly List<VirtualMachineSummaryDaily> virtualMachineSummary;
        private readonly DateTime oldBackup;
        private readonly bool hostIssues;
        private readonly string messages;
        private readonly int numberOfVmsThatHaveImmutableIssues;

        public ConfiguredVirtualMachineStatus(List<VirtualMachineSummaryDaily> virtualMachineSummary, DateTime oldBackup, bool hostIssues, string messages, int numberOfVmsThatHaveImmutableIssues)
        {
            this.virtualMachineSummary = (virtualMachineSummary ?? new List<VirtualMachineSummaryDaily>())
                .OrderBy(v => v.HostLabel).ThenBy(v => v.VirtualMachineName).ToList();
            this.oldBackup = oldBackup;
            this.hostIssues = hostIssues;
            this.messages = messages;
            this.numberOfVmsThatHaveImmutableIssues = numberOfVmsThatHaveImmutableIssues;
        }

        public virtual string TransformText()
        {
            this.Write("\r\n<table width=\"650\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\" style=\"margin-top:20px;\">\r\n");
            if (this.hostIssues)
            {
                this.Write("\t<tr><td colspan=\"4\" style=\"color:#FF0000\"><b>One or more hosts are disconnected.</b></td></tr>\r\n");
            }

            if (this.numberOfVmsThatHaveImmutableIssues > 0)
            {
                this.Write("\t<tr><td colspan=\"4\" style=\"color:#FFA500\"><b>");
                this.Write(this.ToStringHelper.ToStringWithCulture(this.numberOfVmsThatHaveImmutableIssues));
                this.Write(" VMs have immutable backup issues.</b></td></tr>\r\n");
            }

            this.Write("\t<tr><td style=\"font-weight:bold\">Host</td><td style=\"font-weight:bold\">Virtual Machine</td>" +
                       "<td align=\"center\" style=\"font-weight:bold\">Last Backup</td><td align=\"center\" style=\"font-weight:bold\">Last Offsite Copy</td></tr>\r\n");
            foreach (var vm in this.virtualMachineSummary)
            {
                this.Write("\t<tr style=\"height:35px\"><td style=\"font-size:75%\">");
                this.Write(vm.HostLabel);
                this.Write("</td><td style=\"font-weight:bold\">");
                this.Write(vm.VirtualMachineName);
                this.Write("</td>");
                this.Write(this.StatusCell(vm.LastAttemptedBackupTime, vm.LastBackupResult, vm.LastBackupHasWarnings));
                this.Write(this.StatusCell(vm.LastAttemptedOffsiteCopyTime, vm.LastOffsiteCopyResult, vm.LastOffsiteHasWarnings));
                this.Write("</tr>\r\n");
            }

            this.Write("</table>\r\n");
            this.Write(this.messages);
            return this.GenerationEnvironment.ToString();
        }

        private string StatusCell(DateTime? attempted, BaseResult result, bool hasWarnings)
        {
            if (attempted == null)
            {
                return "<td align=\"center\">-</td>";
            }

            if (attempted < this.oldBackup)
            {
                return "<td align=\"center\" style=\"color:#FFA500\"><b>&gt; 24hr Ago</b></td>";
            }

            string colour = result == BaseResult.Success ? (hasWarnings ? "#FFA500" : "#008000") : "#FF0000";
            return string.Format("<td align=\"center\" style=\"color:{0}\"><b>{1}</b></td>", colour, hasWarnings ? "Warnings" : result.ToString());
        }
    }
}
