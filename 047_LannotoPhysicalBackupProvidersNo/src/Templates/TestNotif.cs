/*
 * Writes a short fixed e-mail body that names this machine. It needs no result entry and does not
 * go through WriteOperation.
 */
using System;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// The e-mail sent to test the mailbox settings.
    /// </summary>
    public class TestNotif : AosCopyNotifBase
    {
        public virtual string TransformText()
        {
            // The machine name comes from Environment.MachineName at render time, so it names the
            // host that sends the test.
            Write("\r\n<p>\r\n  Raised for: <b>" + ToStringHelper.ToStringWithCulture(Environment.MachineName) + "</b></p>\r\n");
            Write("<p>\r\n  This is a test e-mail. E-mail notifications are set up correctly.\r\n</p>\r\n");
            return GenerationEnvironment.ToString();
        }
    }
}
