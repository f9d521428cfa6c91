namespace Lannoto.Providers.Notifications.Templates
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;

    /// <summary>
    /// Closes a notification e-mail: the licences whose maintenance agreement has run out, the
    /// link to an available update and the machine that sent the e-mail.
    /// </summary>
    public class EmailFooter : TextTemplateBase
    {
        private readonly bool eventNotification;
        private readonly List<LicenseDetails> smaLicense;
        private readonly string updateUrl;
        private readonly string machineName;

        public EmailFooter(bool eventNotification, List<LicenseDetails> smaLicense, string updateUrl, string machineName)
        {
            this.eventNotification = eventNotification;
            this.smaLicense = smaLicense ?? new List<LicenseDetails>();
            this.updateUrl = updateUrl;
            this.machineName = machineName;
        }

        public virtual string TransformText()
        {
            this.Write("\r\n<table width=\"650\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\" style=\"margin-top:20px;\">\r\n");
            foreach (var license in this.smaLicense)
            {
                this.Write("\t<tr><td><img alt=\"\" src=\"cid:iconWarning\" style=\"width:16px;height:16px\"> The maintenance agreement of license ");
                this.Write(license.LicenseId);
                if (license.ExpiryDate.HasValue)
                {
                    this.Write(" expired on ");
                    this.Write(license.ExpiryDate.Value.ToString("D"));
                }

                this.Write(".</td></tr>\r\n");
            }

            if (!string.IsNullOrEmpty(this.updateUrl))
            {
                this.Write("\t<tr><td>A new version is available: <a href=\"");
                this.Write(this.updateUrl);
                this.Write("\">download the update</a>.</td></tr>\r\n");
            }

            this.Write("\t<tr><td style=\"font-size:75%;color:#808080\">");
            this.Write(this.eventNotification ? "Event notification" : "Daily report");
            this.Write(" sent from ");
            this.Write(this.machineName);
            this.Write("</td></tr>\r\n</table>\r\n</body>\r\n</html>");
            return this.GenerationEnvironment.ToString();
        }
    }
}
