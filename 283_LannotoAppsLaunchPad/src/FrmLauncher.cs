/*
 * A small WinForms splash form shows a marquee progress bar while its Load handler decides what to
 * launch, then closes the application. It first checks whether a V8 profile migration is due, and
 * if so it starts the migrator instead of any console. Otherwise it starts the local management
 * console, or the offsite console when only that one exists, or shows a message saying the tools
 * are not installed. The local console is held back on Windows Server 2008 R2 Server Core. Every
 * path ends in Application.Exit, including after a traced error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Lannoto.Apps.LaunchPad.Properties;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Resources.Strings;

namespace Lannoto.Apps.LaunchPad
{
	public class FrmLauncher : Form
	{
		/// <summary>
		/// Local host OS categories that GetOperatingSystem maps the shared provider's values into;
		/// this form compares only against WindowsServer2008R2.
		/// </summary>
		public enum HostOperatingSystemType
		{
			Unknown = 0,
			Unknown1 = 1,
			Unknown2 = 2,
			WindowsClient = 10,
			UnsupportedWindowsServer = 11,
			WindowsServer2008R2 = 12,
			WindowsServer2012 = 13,
			WindowsServer2012R2 = 14,
			WindowsServerVNext = 15,
			VSphere = 50
		}

		private IContainer components;

		private ProgressBar progressBar1;

		public FrmLauncher()
		{
			InitializeComponent();
			base.Icon = Lannoto.Apps.LaunchPad.Properties.Resources.oopsicon48x48;
			// Runs after InitializeComponent, so this localized title replaces the fixed text set
			// in the designer code.
			base.Text = LauncherMessages.LoadingLannotoManagementTools;
		}

		private void FrmLauncher_Load(object sender, EventArgs e)
		{
			try
			{
				// Both console paths are resolved under the launcher's own folder, for example
				// <launcher folder>\ManagementTools\ManagementConsole.exe.
				string directoryName = Path.GetDirectoryName(Application.ExecutablePath);
				string managementToolsFolder = "ManagementTools";
				string offsiteToolsFolder = "ManagementTools.Offsite";
				string managementConsolePath = Path.Combine(directoryName, managementToolsFolder, "ManagementConsole.exe");
				string offsiteConsolePath = Path.Combine(directoryName, offsiteToolsFolder, "OffsiteServer.ManagementConsole.exe");
				// The migration check comes first; when it starts the migrator, no console is
				// launched and the application exits at once.
				if (CheckForV8ProfileMigration(managementConsolePath, offsiteConsolePath))
				{
					Application.Exit();
					return;
				}
				else if (File.Exists(managementConsolePath))
				{
					// The Server Core check runs only on 2008 R2; on any other mapped OS the
					// console starts directly.
					if (GetOperatingSystem() == HostOperatingSystemType.WindowsServer2008R2 && IsServerCore())
					{
						MessageBox.Show(this, LauncherMessages.TheManagementConsoleUiToolsCannotBeRunDirectlyOnWindowsServer2008R2Core, LauncherMessages.WindowsServer2008R2CoreDetected, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					else
					{
						Process.Start(managementConsolePath);
					}
				}
				else if (File.Exists(offsiteConsolePath))
				{
					// The offsite console is a fallback, reached only when the local console
					// executable is absent.
					Process.Start(offsiteConsolePath);
				}
				else
				{
					MessageBox.Show(this, LauncherMessages.IfyouWishToUseTheLannotoManagementConsolePleaseRunTheLannotoManagementToolsInstallerTheLannotoBackupservicesHaveBeenInstalledAndAreRunningCorrectly, LauncherMessages.LannotoManagementToolsNotInstalled, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			catch (Exception ex)
			{
				Tracer.Warn("Error while launching application", ex, this, "FrmLauncher_Load");
				MessageBox.Show(this, LauncherMessages.IfyouWishToUseTheLannotoManagementConsolePleaseRunTheLannotoManagementToolsInstallerTheLannotoBackupservicesHaveBeenInstalledAndAreRunningCorrectly, LauncherMessages.LannotoManagementToolsFailedToLoad, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			// Reached by every path except the migration branch, including after a message box or
			// a caught error, so the splash form never stays open.
			Application.Exit();
		}

		/// <summary>
		/// Chooses VMB when the local console exists, else OBS when the offsite console exists,
		/// else returns false. Returns true only when the migrator was launched, and any exception
		/// returns false so normal launching continues.
		/// </summary>
		private static bool CheckForV8ProfileMigration(string strFullPathToFileRmc, string strFullPathToFileWanRmc)
		{
			try
			{
				ProfileMigratorStarter executableToMigrateProfile;
				if (File.Exists(strFullPathToFileRmc))
				{
					executableToMigrateProfile = ProfileMigratorStarter.VMB;
				}
				else
				{
					if (!File.Exists(strFullPathToFileWanRmc))
					{
						Tracer.Debug("Skipping V8 profile migration, as neither the VMB nor OBS Management Console executables exist", typeof(FrmLauncher), "CheckForV8ProfileMigration");
						return false;
					}
					executableToMigrateProfile = ProfileMigratorStarter.OBS;
				}
				ProfileFolderProvider profileFolderProvider = new ProfileFolderProvider(new ProductBrandManager(""), null);
				WindowsServiceProvider serviceProvider = new WindowsServiceProvider();
				ProfileMigrationProvider profileMigrationProvider = new ProfileMigrationProvider(profileFolderProvider, serviceProvider);
				// The status query depends on the product chosen above.
				ProfileMigrationSupport profileMigrationSupport = (executableToMigrateProfile == ProfileMigratorStarter.VMB) ? profileMigrationProvider.GetV8ProfileMigrationStatus() : profileMigrationProvider.GetOBSV8ProfileMigrationStatus();
				// Migration is skipped until the V9 configuration database has been set up.
				if (!profileMigrationSupport.V9ConfigDatabaseConfigured)
				{
					Tracer.Debug("V9 Config database has not been configured yet.", typeof(FrmLauncher), "CheckForV8ProfileMigration");
					return false;
				}
				// The migrator starts only for a supported V8 profile that has not already been
				// migrated; it is launched through the provider, which is passed false.
				if (profileMigrationSupport != null && profileMigrationSupport.IsV8ProfileSupported && !profileMigrationSupport.ProfileAlreadyMigrated)
				{
					Tracer.Debug($"Launching {executableToMigrateProfile} migration from V8 profile", typeof(FrmLauncher), "CheckForV8ProfileMigration");
					profileMigrationProvider.LaunchProfileMigratorExe(executableToMigrateProfile, false);
					return true;
				}
				Tracer.Debug($"{executableToMigrateProfile} migration from V8 profile migration not required", typeof(FrmLauncher), "CheckForV8ProfileMigration");
				return false;
			}
			catch (Exception ex)
			{
				Tracer.Warn("Error while checking for V8 profile migration", ex, typeof(FrmLauncher), "CheckForV8ProfileMigration");
				return false;
			}
		}

		/// <summary>
		/// Starts by assuming Server Core and clears that when Explorer.exe exists under
		/// SYSTEMROOT. Any error, such as an unset SYSTEMROOT making Path.Combine throw, gives
		/// false, so the console is still allowed to start.
		/// </summary>
		private static bool IsServerCore()
		{
			bool result = true;
			try
			{
				if (File.Exists(Path.Combine(Environment.GetEnvironmentVariable("SYSTEMROOT"), "Explorer.exe")))
				{
					result = false;
				}
			}
			catch (Exception ex)
			{
				Tracer.Warn("Error while checking whether OS is Server Core. Holding assumption it is not", ex, typeof(FrmLauncher), "IsServerCore");
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Windows Server 2016 and build 1709 both collapse to WindowsServerVNext. Any value not
		/// listed becomes UnsupportedWindowsServer, never Unknown.
		/// </summary>
		private HostOperatingSystemType GetOperatingSystem()
		{
			switch (OsEnvironmentHelper.GetHostOperatingSystemType())
			{
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient:
				return HostOperatingSystemType.WindowsClient;
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2008R2:
				return HostOperatingSystemType.WindowsServer2008R2;
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2012:
				return HostOperatingSystemType.WindowsServer2012;
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2012R2:
				return HostOperatingSystemType.WindowsServer2012R2;
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016:
			case Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServerBuild1709:
				return HostOperatingSystemType.WindowsServerVNext;
			default:
				return HostOperatingSystemType.UnsupportedWindowsServer;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: a marquee bar in a fixed tool window centred on screen, with the Load
		/// handler wired last.
		/// </summary>
		private void InitializeComponent()
		{
			progressBar1 = new System.Windows.Forms.ProgressBar();
			SuspendLayout();
			progressBar1.Anchor = (AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top);
			progressBar1.Location = new System.Drawing.Point(17, 38);
			progressBar1.MarqueeAnimationSpeed = 25;
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new System.Drawing.Size(470, 23);
			progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			progressBar1.TabIndex = 2;
			AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			BackColor = System.Drawing.Color.WhiteSmoke;
			base.ClientSize = new System.Drawing.Size(507, 102);
			base.Controls.Add(progressBar1);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			base.Name = "FrmLauncher";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "Loading VM Backup Management Tools...";
			base.Load += new System.EventHandler(FrmLauncher_Load);
			ResumeLayout(false);
		}
	}
}
