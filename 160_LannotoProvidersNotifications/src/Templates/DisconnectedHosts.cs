namespace Lannoto.Providers.Notifications.Templates
{
    using System.Collections.Generic;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    /// <summary>
    /// The disconnected-host warning of an event notification: one list item per host label.
    /// </summary>
    public class DisconnectedHosts : TextTemplateBase
    {
        private readonly List<HostBase> hosts;

        public DisconnectedHosts(List<HostBase> hostsIssues)
        {
            this.hosts = hostsIssues;
        }

        public virtual string TransformText()
        {
            this.Write("\r\n<table width=\"650\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\" style=\"margin-top:20px;\">\r\n" +
                       "\t<tr><td><h3>Disconnected Host Warning</h3></td></tr>\r\n" +
                       "\t<tr><td>The following Host Agents are not connected. Backup and Restore Operations for VMs on these Hosts " +
                       "will not run. Please address immediately from the Host screen in the Management Console.</td></tr>\r\n\t<tr><td>\r\n\t<ul>\r\n");
            foreach (HostBase host in this.hosts)
            {
                this.Write("\t\t<li>");
                this.Write(this.ToStringHelper.ToStringWithCulture(host.HostLabel ?? host.HostName ?? string.Empty));
                this.Write("</li>\r\n");
            }

            this.Write("\t</ul>\r\n\t</td></tr>\r\n</table>");
            return this.GenerationEnvironment.ToString();
        }
    }
}
