namespace Lannoto.Providers.Notifications
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Linq;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Mappers.Helpers;

    [GeneratedCode("Microsoft.VisualStudio.TextTemplating", "14.0.0.0")]
    public class ConfiguredVirtualMachineStatus : ConfiguredVirtualMachineStatusBase
    {
        private readonly List<VirtualMachineSummary> virtualMachineSummary;
        private readonly DateTime oldBackup;

        public ConfiguredVirtualMachineStatus(List<VirtualMachineSummary> virtualMachineSummary, DateTime oldBackup)
        {
            this.oldBackup = oldBackup;
            this.virtualMachineSummary =
                virtualMachineSummary.OrderByDescending(o => o.NotificationSorting(oldBackup))
                .ThenBy(t => t.HostLabel)
                .ThenBy(t => t.VirtualMachineName)
                .ToList();
        }

        public string GetVirutalmachineName(VirtualMachineSummary vm)
        {
            if (vm.VirtualMachineName.Length > 35)
            {
                return vm.VirtualMachineName.Substring(0, 32) + "...";
            }

            return vm.VirtualMachineName;
        }

        public string GetBackupColumns(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime > this.oldBackup)
            {
                return string.Format("<td align=\"center\" {0}> <b>{1}</b></td><td align=\"center\" style=\"font-size:75%;width:100px\">{2}</td>", this.GetBackupStyle(vm), this.GetBackupStatus(vm), this.GetBackupDateTime(vm));
            }

            return string.Format("<td align=\"center\" {0}><b>{1}</b></td> <td style=\"font-size:75%;width:100px\">-</td>", this.GetBackupStyle(vm), this.GetBackupStatus(vm));
        }

        private string GetBackupStyle(VirtualMachineSummary vm)
        {
            string output = string.Empty;

            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime > this.oldBackup)
            {
                if (vm.LastBackupResult == BaseResult.Success)
                {
                    output = "#008000";
                }
                else if (vm.LastBackupResult == BaseResult.Failed || vm.LastBackupResult == BaseResult.Skipped)
                {
                    output = "#FF0000";
                }
                else if (vm.LastBackupResult == BaseResult.Cancelled)
                {
                    output = "#FFA500";
                }

                if (vm.LastBackupResult == BaseResult.Success && vm.LastBackupHasWarnings)
                {
                    output = "#FFA500";
                }
            }

            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime < this.oldBackup)
            {
                if (vm.LastBackupResult == BaseResult.Failed)
                {
                    output = "#FF0000";
                }
                else
                {
                    output = "#FFA500";
                }
            }

            if (string.IsNullOrWhiteSpace(output))
            {
                return string.Empty;
            }

            return string.Format("style=\"color:{0};width:100px\"", output);
        }

        private string GetBackupStatus(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime > this.oldBackup)
            {
                if (vm.LastBackupHasWarnings)
                {
                    return "Warnings";
                }

                return vm.LastBackupResult.ToString();
            }

            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime < this.oldBackup)
            {
                return "&gt; 24hr Ago";
            }

            return "-";
        }

        private string GetBackupDateTime(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedBackupTime != null && vm.LastAttemptedBackupTime > this.oldBackup)
            {
                DateTime dt = (DateTime)vm.LastAttemptedBackupTime;
                return Utilities.FormatDateTime(dt.ToLocalTime(), string.Empty, false, false, false, true);
            }

            return string.Empty;
        }

        public string GetOffsiteColumns(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime > this.oldBackup)
            {
                return string.Format("<td align=\"center\" {0}><b>{1}</b></td> <td style=\"font-size:75%;width:100px\">{2}</td>", this.GetOffsiteStyle(vm), this.GetOffsiteStatus(vm), this.GetOffsiteDateTime(vm));
            }

            return string.Format("<td align=\"center\" {0}><b>{1}</b></td> <td style=\"font-size:75%;width:100px\">-</td>", this.GetOffsiteStyle(vm), this.GetOffsiteStatus(vm));
        }

        private string GetOffsiteStyle(VirtualMachineSummary vm)
        {
            string output = string.Empty;

            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime > this.oldBackup)
            {
                if (vm.LastOffsiteCopyResult == BaseResult.Success)
                {
                    output = "#008000";
                }
                else if (vm.LastOffsiteCopyResult == BaseResult.Failed || vm.LastOffsiteCopyResult == BaseResult.Skipped)
                {
                    output = "#FF0000";
                }
                else if (vm.LastOffsiteCopyResult == BaseResult.Cancelled)
                {
                    output = "#FFA500";
                }

                if (vm.LastOffsiteCopyResult == BaseResult.Success && vm.LastOffsiteHasWarnings)
                {
                    output = "#FFA500";
                }
            }

            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime < this.oldBackup)
            {
                if (vm.LastOffsiteCopyResult == BaseResult.Failed)
                {
                    output = "#FF0000";
                }
                else
                {
                    output = "#FFA500";
                }
            }

            if (string.IsNullOrWhiteSpace(output))
            {
                return string.Empty;
            }

            return string.Format("style=\"color:{0};width:100px\"", output);
        }

        private string GetOffsiteStatus(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime > this.oldBackup)
            {
                if (vm.LastOffsiteHasWarnings)
                {
                    return "Warnings";
                }

                return vm.LastOffsiteCopyResult.ToString();
            }

            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime < this.oldBackup)
            {
                return "&gt; 24hr Ago";
            }

            return "-";
        }

        private string GetOffsiteDateTime(VirtualMachineSummary vm)
        {
            if (vm.LastAttemptedOffsiteCopyTime != null && vm.LastAttemptedOffsiteCopyTime > this.oldBackup)
            {
                DateTime dt = (DateTime)vm.LastAttemptedOffsiteCopyTime;
                return Utilities.FormatDateTime(dt.ToLocalTime(), string.Empty, false, false, false, true);
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Create the template output
        /// </summary>
        public virtual string TransformText()
        {
            this.Write("\r\n<table width=\"650\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\" style" +
                    "=\"margin-top:20px;\"> \r\n\t<tr>\r\n\t\t<td style=\"font-weight:bold\">Host</td>\r\n\t\t<td" +
                    " style=\"font-weight:bold\">Virtual Machine</td>\r\n\t\t<td colspan=\"2\" align=\"center\"" +
                    " style=\"font-weight:bold\">Last Backup</td>\r\n\t\t<td colspan=\"2\" align=\"center\" sty" +
                    "le=\"font-weight:bold\">Last Offsite Copy</td>\r\n\t</tr>\r\n    ");
            
            #line 32 "ConfiguredVirtualMachineStatus.tt"
 foreach (var vm in this.virtualMachineSummary) { 
            
            #line default
            #line hidden
            this.Write("  \r\n         <tr style=\"height:35px\">\r\n\t\t\t<td style=\"font-size: 75%;width: 78px;\">");
            
            #line 35 "ConfiguredVirtualMachineStatus.tt"
this.Write(this.ToStringHelper.ToStringWithCulture(vm.HostLabel));
            
            #line default
            #line hidden
            this.Write(" </td>  \r\n\t\t\t<td style=\"font-weight:bold;width: 172px;\">");
            
            #line 36 "ConfiguredVirtualMachineStatus.tt"
this.Write(this.ToStringHelper.ToStringWithCulture(GetVirutalmachineName(vm)));
            
            #line default
            #line hidden
            this.Write(" </td> \r\n\t\t\t");
            
            #line 37 "ConfiguredVirtualMachineStatus.tt"
this.Write(this.ToStringHelper.ToStringWithCulture(GetBackupColumns(vm)));
            
            #line default
            #line hidden
            this.Write("\r\n\t\t\t");
            
            #line 38 "ConfiguredVirtualMachineStatus.tt"
this.Write(this.ToStringHelper.ToStringWithCulture(GetOffsiteColumns(vm)));
            
            #line default
            #line hidden
            this.Write("\t\t\t\r\n\t\t</tr>  \r\n    ");
            
            #line 40 "ConfiguredVirtualMachineStatus.tt"
 } 
            
            #line default
            #line hidden
            this.Write("  \r\n </table>");
            return this.GenerationEnvironment.ToString();
        }
    }
}
