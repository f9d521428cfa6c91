/*
 * Declares WCF calls that send an email under a notification setting and reload the notification
 * settings.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using System.Collections.Generic;
using System.ServiceModel;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentNotifications
	{
		#region Email, SMS

		/// <summary>
		/// Reports the outcome twice, through the ServiceReturn and the success and message outs.
		/// The int token is separate from sessionToken.
		/// </summary>
		[OperationContract]
		ServiceReturn SendEmail(string sessionToken, NotificationSetting notificationSetting, string subject, string body, bool isHtml, int token, List<string> filesToAttach, out bool success, out string message);

		#endregion

		[OperationContract]
		ServiceReturn ReloadNotificationSettings(string sessionToken, out bool success);
	}
}
