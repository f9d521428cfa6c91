namespace Lannoto.Providers.Notifications
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.Config;

    [GeneratedCode("Microsoft.VisualStudio.TextTemplating", "14.0.0.0")]
    public class DisconnectedHosts : DisconnectedHostsBase
    {
        private readonly List<Host> hosts;

        public DisconnectedHosts(List<Host> hostsIssues)
        {
            this.hosts = hostsIssues;
        }

        /// <summary>
        /// Create the template output
        /// </summary>
        public virtual string TransformText()
        {
            this.Write("\r\n<table width=\"600\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\" st" +
                    "yle=\"margin-top:20px;\">\r\n\t<tr>\r\n\t    <td><h3>Disconnected Host Warning</h3></td>\t\t\r\n\t" +
                    "</tr>\r\n\t<tr>\r\n\t\t<td>The following Lannoto Host Agents are not connected. Backup and Rest" +
                    "ore Operations for VMs on these Hosts will not run. Please address immediately from" +
                    " the Host screen in the Management Console.</td>\r\n\t</tr>\r\n\t <tr><td>\r\n\t<ul>\r\n\t\t");
            
            #line 32 "DisconnectedHosts.tt"
 foreach (Host line in this.hosts ) { 
            
            #line default
            #line hidden
            this.Write("  <li>");
            
            #line 33 "DisconnectedHosts.tt"
this.Write(this.ToStringHelper.ToStringWithCulture(line.HostLabel));
            
            #line default
            #line hidden
            this.Write("</li>\r\n    ");
            
            #line 34 "DisconnectedHosts.tt"
 } 
            
            #line default
            #line hidden
            this.Write(" \t\r\n\t</ul>\r\n\t</td>\r\n\t</tr>\t\r\n</table>");
            return this.GenerationEnvironment.ToString();
        }
    }
}
