/*
 * Prepares per-profile console state on disk, loads it into the Session singleton, then hosts the
 * UI handler as a WCF web service. InitSession runs in order: ensure the console data folder,
 * create default connection and language files if missing, read both into Session, then ensure the
 * screenshot folder. The connection file goes through the FileProtector, while the language file
 * is plain JSON. Failures are traced, not thrown, so the host still opens even if session loading
 * fails.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using System.IO;

namespace Lannoto.UI.Service
{
	public static class UserInterfaceServiceFactory
	{
		public static ServiceHost BuildService(IUserInterfaceService handlerClass, IProviderFactory providerFactory, ILogProvider logProvider)
		{
			// Initial procesing to assign the initial Session Items.
			InitSession(providerFactory, logProvider);

            // The given handler instance serves every request; Open is outside any try, so a host
            // failure reaches the caller.
            var uiHost = new WebServiceHost(handlerClass);
            uiHost.Open();

			// The host is returned open; the caller owns it and must close it.
			return uiHost;
		}

		public static void InitSession(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			try
			{
				if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.ConsoleDataFolder)) FolderOp.Create(providerFactory.ProfileFolderProvider.ConsoleDataFolder);

				CheckConnectionFile(providerFactory, logProvider);

				CheckLanguageFile(providerFactory, logProvider);

				// Reads with UnprotectAndDeserialize, matching the SerializeAndProtect used when
				// the default file is written.
				Session.Instance.Connection = providerFactory.FileProtector.UnprotectAndDeserialize<ConnectionBrief>(providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);

				Session.Instance.Language = new JsonSerializer().DeserializeFromDisk<LanguageBrief>(providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath);

				// Runs last, so an earlier exception leaves the screenshot folder uncreated.
				if (!(FolderOp.Exists(providerFactory.ProfileFolderProvider.ScreenshotDataFolder))) FolderOp.Create(providerFactory.ProfileFolderProvider.ScreenshotDataFolder);
			}
			catch (Exception ex)
			{
				// Any failure above stops the remaining steps, so Session may be partly set, for
				// example Connection loaded but Language not.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(Exceptions.ALTERR_UI_SERVICE_001, ex));
			}
		}

		/// <summary>
		/// Writes a protected, empty ConnectionBrief only when no file exists; an existing file is
		/// never overwritten.
		/// </summary>
		private static void CheckConnectionFile(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			try
			{
				// Check we have a connection file, if not create an initialize it - only used at first run.
				if (!FileOp.Exists(providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath))
					providerFactory.FileProtector.SerializeAndProtect(new ConnectionBrief(), providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(Exceptions.ALTERR_UI_SERVICE_003, ex));
			}
		}

		/// <summary>
		/// Writes a default LanguageBrief as JSON only when the file is missing.
		/// </summary>
		private static void CheckLanguageFile(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			try
			{
				// Check we have a language file, if not create an initialize it - only used at first run
				if (FileOp.Exists(providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath)) return;

				new JsonSerializer().SerializeToDisk(new LanguageBrief(), providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath);
				
            }
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(Exceptions.ALTERR_UI_SERVICE_004, ex));
			}
		}

		private static void CheckUiLogFile(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			try
			{
                // Check we have a ui log file, if not create it.
                var uiLogFile = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "UserInterface.log");
                if (FileOp.Exists(uiLogFile)) return;
                // Creates an empty file rather than serializing a default object.
                File.Create(uiLogFile);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(Exceptions.ALTERR_UI_SERVICE_004, ex));
			}
		}

		/// <summary>
		/// Same create-if-missing pattern, writing a default WindowBrief as JSON.
		/// </summary>
		private static void CheckWindowFile(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			try
			{
				// Check we have a window file, if not create an initialize it - only used at first run
				if (FileOp.Exists(providerFactory.ProfileFolderProvider.ConsoleWindowDetailsStoragePath)) return;

				new JsonSerializer().SerializeToDisk(new WindowBrief(), providerFactory.ProfileFolderProvider.ConsoleWindowDetailsStoragePath);
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(Exceptions.ALTERR_UI_SERVICE_007, ex));
			}
		}
	}
}
