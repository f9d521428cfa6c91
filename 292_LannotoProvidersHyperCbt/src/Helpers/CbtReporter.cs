namespace Lannoto.Providers.HyperCbt.Helpers
{
  using Contracts.Data.Config;
  using System;
  using System.Net.Mail;
  using System.Text;
  using Base;
  using Contracts.Data.CBT;
  using Contracts.Interfaces.Licensing;
  using Contracts.Interfaces.Logging;

  /// <summary>
  /// Reporting subsystem to be triggered in various points
  /// </summary>
  public static class CbtReporter
  {
    /// <summary>
    /// Sends report to admin if verification fails or on a daily basis
    /// </summary>
    /// <param name="smtp">Smtp settings</param>
    /// <param name="match">If matched</param>
    /// <param name="vmId">VM id</param>
    /// <param name="diskFile">Dis kfile</param>
    /// <param name="dtCount">Dt count</param>
    /// <param name="cbtCount">Cbt count</param>
    /// <param name="currentChangeSetId">Currenet changeset id</param>
    public static void SendCbtEmailNotification(EmailNotificationServer smtp, bool match, string vmId, string diskFile, long dtCount, long cbtCount, string currentChangeSetId)
    {
      // A null configuration means e-mail reporting is disabled; nothing is sent.
      if (smtp == null)
      {
        return;
      }

      // Prepare body
      StringBuilder body = new StringBuilder();
      body.Append("\nDT-CBT match: " + match);
      body.Append("\nVirtual machine Id: " + vmId);
      body.Append("\nDisk file: " + diskFile);
      body.Append("\nDT entries count: " + dtCount);
      body.Append("\nCBT entries count: " + cbtCount);
      body.Append("\nCurrent changeset Id: " + currentChangeSetId);
      body.Append("\nDateTime: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));

      // Prepare sender
      MailAddress from = new MailAddress("cbt@cbt-reports.example", "Cbt report");
      string verificationStatus = match ? "Match" : "No match";
      string subject = "CBT report: " + verificationStatus + "; VM id " + vmId;

      // Prepare smpt client
      SmtpClient client = new SmtpClient();
      client.Host = smtp.SmtpServer;
      client.Port = smtp.SmtpPort;
      // Mail is sent unencrypted and without credentials, so the configured server must accept
      // anonymous relay.
      client.EnableSsl = false;
      client.DeliveryMethod = SmtpDeliveryMethod.Network;
      client.UseDefaultCredentials = false;

      // Prepare message
      MailMessage message = new MailMessage();
      message.Subject = subject;
      message.Body = body.ToString();
      message.From = from;

      // Add to
      using (message)
      {
        // Recipients are separated by semicolons. An empty entry, such as from a trailing
        // semicolon, makes MailAddressCollection.Add throw and no mail is sent.
        string[] recipients = smtp.SmtpRecipients.Split(';');
        foreach (string recipient in recipients)
        {
          message.To.Add(recipient);
        }

        // Send mail
        client.Send(message);
      }
    }

    /// <summary>
    /// Prepares and sends Cbt Call Home Report
    /// </summary>
    /// <param name="licensingProvider">Licensing provider</param>
    /// <param name="log">Log provider</param>
    /// <param name="productDetailsCallHome">Product details</param>
    /// <param name="jobDetailsCallHome">Job details</param>
    public static void SendCbtCallHome(ILicensing licensingProvider, ILogProvider log, CbtProductDetailsCallHomeInfo productDetailsCallHome, CbtJobDetailsCallHomeInfo jobDetailsCallHome)
    {
      // Call-home reporting is best effort: missing dependencies skip it and exceptions are only
      // logged.
      if (licensingProvider == null || log == null)
      {
        return;
      }
      try
      {
        log.Trace("CbtReporter.SendCbtCallHome", "Sending report...");
        licensingProvider.SafeCbtCallHomeAsync(productDetailsCallHome, jobDetailsCallHome);
        log.Trace("CbtReporter.SendCbtCallHome", "Sending report...done");
      }
      catch (Exception e)
      {
        log.Trace("CbtReporter.SendCbtCallHome", "Exception when sending report: " + e);
      }
    }
  }
}
