namespace Lannoto.Providers.Notifications.Templates
{
    /// <summary>
    /// Opens a notification e-mail: the page, the product logo and the title of an event
    /// notification or of the daily report, with a notice while the product runs with limited
    /// functionality.
    /// </summary>
    public class EmailHeader : TextTemplateBase
    {
        private readonly bool eventNotification;
        private readonly bool runningLimitedFunctionality;

        public EmailHeader(bool eventNotification, bool runningLimitedFunctionality)
        {
            this.eventNotification = eventNotification;
            this.runningLimitedFunctionality = runningLimitedFunctionality;
        }

        public virtual string TransformText()
        {
            this.Write("<html>\r\n<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head>\r\n" +
                       "<body style=\"font-family:Arial,Helvetica,sans-serif;font-size:14px\">\r\n" +
                       "<table width=\"650\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\">\r\n" +
                       "\t<tr><td><img alt=\"\" src=\"cid:productlogo\"></td></tr>\r\n\t<tr><td><h2>");
            this.Write(this.eventNotification ? "Event Notification" : "Daily Report");
            this.Write("</h2></td></tr>\r\n");
            if (this.runningLimitedFunctionality)
            {
                this.Write("\t<tr><td style=\"color:#FF0000\"><b>The product is running with limited functionality. " +
                           "Backups will not run until a valid license is applied.</b></td></tr>\r\n");
            }

            this.Write("</table>");
            return this.GenerationEnvironment.ToString();
        }
    }
}
