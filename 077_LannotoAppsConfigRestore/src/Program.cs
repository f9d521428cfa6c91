/*
 * Console tool that restores a product configuration from a backup. Main stops if a process named
 * Lannoto.ManagementConsole is running or the user declines the service restart, then asks whether
 * this is the same host and reads a backup location. The location is either a UNC share with
 * credentials or a local folder tagged with its volume serial. RestoreLatestConfig then asks the
 * provider for available versions and restores the last one listed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Path = System.IO.Path;

namespace Lannoto.Apps.ConfigRestore
{
	internal class Program
	{
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern long GetVolumeInformation(
			string PathName,
			System.Text.StringBuilder VolumeNameBuffer,
			UInt32 VolumeNameSize,
			ref UInt32 VolumeSerialNumber,
			ref UInt32 MaximumComponentLength,
			ref UInt32 FileSystemFlags,
			System.Text.StringBuilder FileSystemNameBuffer,
			UInt32 FileSystemNameSize);

		/// <summary>
		/// Returns the volume serial as uppercase hex with no zero padding, e.g. 0x00AB12CD becomes
		/// "AB12CD", or an empty string when the Win32 call fails.
		/// </summary>
		private static string GetVolumeInfo(string driveLetter)
		{
			// Mono has no kernel32: the drive's serial as the engine lists it (245's mount device number).
			if (Type.GetType("Mono.Runtime") != null)
				return Lannoto.Base.Drives.LocalDrives.GetSingleDrive(driveLetter)?.VolumeSerialNumber ?? "";

			// Only the first character is kept, so "D:", "D:\\" and "d:\\x" all query the root
			// "D:\\" or "d:\\".
			var str = driveLetter.Substring(0, 1) + ":\\";
			uint serialNum = 0;
			uint maxCompLen = 0;
			var volLabel = new System.Text.StringBuilder(256);
			uint flags = 0;
			var fileSystemName = new System.Text.StringBuilder(256);

			var result = GetVolumeInformation(str, volLabel, (UInt32)volLabel.Capacity, ref serialNum, ref maxCompLen,
				ref flags, fileSystemName, (UInt32)fileSystemName.Capacity);
			// GetVolumeInformation returns zero on failure; the label and file system buffers are
			// filled but never read.
			if (result == 0)
			{
				return "";
			}

			return serialNum.ToString("X");
		}

		/// <summary>
		/// Returns null only when standard input is closed at the first prompt; later null answers
		/// for domain and username become empty strings.
		/// </summary>
		private static BackupLocation GetBackupLocation()
		{
			Console.Write("Enter backup location: ");
			var backupLocationAsString = Console.ReadLine();
			if (backupLocationAsString == null)
			{
				Console.WriteLine("Error accepting backup location, exiting");
				return null;
			}

			// A leading backslash marks a UNC path such as \\server\share, which needs credentials
			// instead of a volume serial.
			if (backupLocationAsString.StartsWith(@"\"))
			{
				Console.Write("Enter domain: ");
				var domain = Console.ReadLine();
				if (domain == null)
				{
					domain = "";
				}
				Console.Write("Enter username: ");
				var username = Console.ReadLine();
				if (username == null)
				{
					username = "";
				}
				Console.Write("Enter password: ");

				string password = "";
				ConsoleKeyInfo key;
				// Reads the password without echo: Backspace drops the last character, Enter ends
				// input, and every other key's character is appended, control characters included.
				do
				{
					key = Console.ReadKey(true);

					if (key.Key != ConsoleKey.Backspace && key.Key != ConsoleKey.Enter)
					{
						password += key.KeyChar;
					}
					else
					{
						if (key.Key == ConsoleKey.Backspace && password.Length > 0)
						{
							password = password.Substring(0, (password.Length - 1));
						}
					}
				} while (key.Key != ConsoleKey.Enter);

				Console.WriteLine();

				return new NetworkBackupLocation
				{
					UncPath = backupLocationAsString,
					Credential = new NetworkCredential("configrestoretool", username, password, domain)
				};
			}

			// FileInfo resolves relative input against the current directory, e.g.
			// "D:\\Backups\\Cfg" gives root "D:\\", DeviceId "D:" and Directory "Backups\\Cfg".
			var backupLocationPath = Path.GetPathRoot(new System.IO.FileInfo(backupLocationAsString).FullName);
			Console.WriteLine(backupLocationPath);
			// The location's path is DeviceId\Directory (its ToString), as the engine stores it:
			// the volume ("D:", "/" here) and the folder below it.
			return new LocalBackupLocation
			{
				DeviceId = backupLocationPath.TrimEnd('\\'),
				Directory = new System.IO.FileInfo(backupLocationAsString).FullName.Substring(backupLocationPath.Length),
				VolumeSerialNumber = GetVolumeInfo(backupLocationPath)
			};
		}

		/// <summary>
		/// The last entry of the provider's list is taken as the latest; a restore exception is
		/// reduced to a console message and not rethrown.
		/// </summary>
		private static void RestoreLatestConfig(BackupLocation backupLocation, bool sameHost)
		{
			IProviderFactory providerFactory = new ProviderFactory();
			var configBackupProvider = providerFactory.ConfigBackupProvider;
			var versions = configBackupProvider.GetAvailableConfigBackupVersions(backupLocation);
			if (versions.Count > 0)
			{
				Console.WriteLine("Found {0} configuration backups", versions.Count);
				Console.WriteLine("Restoring latest version {0} ...", versions.Last());
				try
				{
					configBackupProvider.RestoreConfig(backupLocation, versions.Last(), sameHost);
					Console.WriteLine("Ready");
				}
				catch (Exception)
				{
					Console.WriteLine("ERROR: Restore failed, check log file");
				}
			}
			else
			{
				Console.WriteLine("No configuration backups found");
			}
		}

		/// <summary>
		/// Each check runs before any prompt for the location, so declining or an open UI exits
		/// before the provider is created; any other exception is printed with its message.
		/// </summary>
		private static void Main(string[] args)
		{
			try
			{
				if (IsUIOpen())
				{
					return;
				}

				if (!IsServicesRestartAllowed())
				{
					return;
				}

				var sameHost = CheckIfSameHost();

				var backupLocation = GetBackupLocation();
				if (backupLocation != null)
				{
					RestoreLatestConfig(backupLocation, sameHost);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Restore failed: " + ex.Message);
			}
		}

		private static bool CheckIfSameHost()
		{
			Console.WriteLine(
				"Are you restoring the configuration to the same host where it was originally backed up (Y/N)?");
			string response;
			do
			{
				// Keys are upper-cased and the loop ignores everything but Y or N, so either case
				// is accepted.
				response = Console.ReadKey(true).KeyChar.ToString(CultureInfo.InvariantCulture).ToUpper();
			} while (!"YN".Contains(response));
			Console.WriteLine(response);
			return response.Equals("Y");
		}

		private static bool IsServicesRestartAllowed()
		{
			Console.WriteLine(
				"The Lannoto Hyper-V Backup Services need to be stopped while the product configuration is restored, and will be restarted automatically once the operation completes successfully.");
			Console.WriteLine("Are you sure you want to continue (Y/N)?");
			string response;
			do
			{
				response = Console.ReadKey(true).KeyChar.ToString(CultureInfo.InvariantCulture).ToUpper();
			} while (!"YN".Contains(response));
			Console.WriteLine(response);
			return response.Equals("Y");
		}

		/// <summary>
		/// An InvalidOperationException while listing processes counts as the UI not being open.
		/// </summary>
		private static bool IsUIOpen()
		{
			try
			{
				var processes = Process.GetProcessesByName("Lannoto.ManagementConsole");
				if (processes.Length > 0)
				{
					Console.WriteLine(
						"Please close the Lannoto Hyper-V Backup User Interface before restoring the product configuration.");
					return true;
				}

				return false;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}
	}
}
