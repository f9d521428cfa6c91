/*
 * Installs, checks and removes a file-system minifilter driver through the CbFlt callback filter
 * API. The driver is identified by the ProductName string and is taken from a .sys file next to
 * the executing assembly unless SetDriverInstallPath changes the path. InstallIfRequired is the
 * main flow: under a lock it reads the loaded driver's version and removes a driver that doesn't
 * match the API DLL using an external uninstall tool. It then installs a fresh copy if no override
 * file blocks it, the OS version is accepted and the fixed altitude is free. Two instance flags
 * steer this flow: driverCheckDone stops repeat checks until ResetInstallationState clears it, and
 * pendingReboot, set when install or uninstall asks for a restart, makes IsInstalled report false
 * and blocks further checks and resets.
 */
namespace Lannoto.Providers.HyperCbt.Helpers
{
  using Contracts.Interfaces.CBT;
  using Contracts.Interfaces.Logging;
  using System;
  using System.Diagnostics;
  using CbFlt;
  using System.Reflection;
  using System.IO;
  using System.Text;
  using System.Threading;
  using Microsoft.Win32;
  using Lannoto.Base.IO;
  using Lannoto.Resources.Strings;

  /// <summary>
  /// Cbt driver handling
  /// </summary>
  public class EldosCbtDriverInstaller : ICbtDriverInstaller
  {
    /// <summary>
    /// Passed unchanged to GetDriverStatus, InstallDriverEx and UninstallDriver, so all three calls
    /// address the same driver.
    /// </summary>
    private const string ProductName = "18189531-48ED-43fc-8582-E8BD2F9AB533";
    /// <summary>
    /// Also names the driver's service registry key: AddODXRegistryKey strips the extension to get
    /// the key name under Services.
    /// </summary>
    private const string DriverFilename = "altcbt.sys";
    private const string ApiDllFilename = "cbflt3net.dll";
    /// <summary>
    /// Set as the static CbFlt altitude just before installing, and the same value whose
    /// availability InstallIfRequired checks first. GetLannotoAltitude returns it.
    /// </summary>
    private const uint DefaultAltitude = 387320;

    private string driverFilePath;
    /// <summary>
    /// Serializes InstallIfRequired only; Uninstall and the other public methods do not take this
    /// lock.
    /// </summary>
    private readonly object installerLock = new object();
    /// <summary>
    /// Set to true at the start of each check in InstallIfRequired, even if the check later fails,
    /// so later calls return early until ResetInstallationState clears it.
    /// </summary>
    private bool driverCheckDone;
    /// <summary>
    /// Nothing in this class sets this back to false. Once true, IsInstalled answers false,
    /// InstallIfRequired returns at once and ResetInstallationState leaves driverCheckDone as it
    /// is.
    /// </summary>
    private bool pendingReboot;

    /// <summary>
    /// Initializes a new instance of the <see cref="EldosCbtDriverInstaller"/> class.
    /// </summary>
    public EldosCbtDriverInstaller()
    {
      // Location is the file path of the loaded assembly, so the default driver path is that
      // folder plus the driver file name.
      this.driverFilePath = Paths.Combine(Paths.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DriverFilename);
      this.pendingReboot = false;
    }

    /// <summary>
    /// Reset the installation state, so that the next service start will check and install driver if necessary
    /// </summary>
    public void ResetInstallationState()
    {
      // While a reboot is pending the check stays marked done, so InstallIfRequired keeps
      // returning early.
      if (!this.pendingReboot)
      {
        // Only set it false if a reboot is not pending
        this.driverCheckDone = false;
      }
    }

    #region Driver Information

    /// <summary>
    /// Determines if the Cbt driver is isntalled or not
    /// </summary>
    /// <param name="driverInfo">The version information of the driver</param>
    /// <returns>True if driver is installed</returns>
    public bool IsInstalled(out string driverInfo, ILogProvider log)
    {
      driverInfo = string.Empty;

      bool isLoaded = false;
      int verMajor = 0;
      int verMinor = 0;
      CbFlt.SERVICE_STATUS serviceStatus = default(CbFlt.SERVICE_STATUS);
      try
      {
        // With a reboot pending the driver state is not queried. The result is false with
        // driverInfo empty, which also makes Uninstall skip its work.
        if (this.pendingReboot)
        {
          return false;
        }

        CbFlt.CallbackFilter.GetDriverStatus(ProductName, ref isLoaded, ref verMajor, ref verMinor, ref serviceStatus);

        if (isLoaded)
        {
          log.Trace("EldosCbtDriverInstaller.IsInstalled", "Driver is installed");
          driverInfo = string.Format("{0}.{1}.{2}.{3}", verMajor >> 16, verMajor & 0xffff, verMinor >> 16, verMinor & 0xffff);
          log.Trace("EldosCbtDriverInstaller.IsInstalled", "Installed driver version " + driverInfo);
        }
        else
        {
          driverInfo = string.Empty;
          log.Trace("EldosCbtDriverInstaller.IsInstalled", "Driver is not installed");
        }
      }
      catch (Exception ex)
      {
        log.Trace("EldosCbtDriverInstaller.IsInstalled", "Exception: " + ex.Message);
        // Any failure of the status query reads as not installed, so InstallIfRequired goes on
        // toward an install.
        isLoaded = false;
      }

      return isLoaded;
    }
    #endregion

    #region Install/Uninstall

    /// <summary>
    /// Required regkey settings - this will need to be added to be sure CSVCompat is working!
    /// </summary>
    private static void AddODXRegistryKey()
    {
      // Path of the driver's service key under HKLM, built from the driver file name without its
      // extension.
      string key = @"SYSTEM\CurrentControlSet\Services\" + Path.GetFileNameWithoutExtension(DriverFilename);
      RegistryKey rk = Registry.LocalMachine.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
      if (rk == null)
      {
        NullReferenceException ex = new NullReferenceException("Driver registry key not found");
        ex.Data["regkey"] = key;
        // The service key must already exist, or this throws with the key path in Data. Install
        // catches only ECBFltError, so this exception leaves Install unwrapped.
        throw ex;
      }
      rk.SetValue("SupportedFeatures", 3, RegistryValueKind.DWord);
      Registry.LocalMachine.Close();
    }

    /// <summary>
    /// Installs the Cbtdriver
    /// </summary>
    /// <param name="reboot">If reboot is required</param>
    private void Install(ref bool reboot, ILogProvider log)
    {
      try
      {
        // Set static Altitude value to use when installing driver!
        CbFlt.CallbackFilter.Altitude = DefaultAltitude;

        // Registers the driver in filter-manager mode at the altitude set above and reports
        // through reboot whether a restart is needed. The registry value is added only after this
        // call succeeds.
        CbFlt.CallbackFilter.InstallDriverEx(this.driverFilePath, ProductName, CbFltFilterMode.FilterManager, ref reboot);
        log.Trace(MethodBase.GetCurrentMethod().Name, "Driver installed: " + this.driverFilePath + "; reboot: " + reboot);

        AddODXRegistryKey();
        log.Trace(MethodBase.GetCurrentMethod().Name, "ODX regkey added");
      }
      catch (ECBFltError ex)
      {
        // CbFlt errors are logged with their code and message, then rethrown wrapped in a
        // SystemException that keeps the original as InnerException.
        SystemException sx = new SystemException("Filter installation failed", ex);
        log.Trace(MethodBase.GetCurrentMethod().Name, "Exception when installing: " + sx);
        log.Trace(MethodBase.GetCurrentMethod().Name, "DriverFilePath: " + this.driverFilePath);
        log.Trace(MethodBase.GetCurrentMethod().Name, "ECBFltErrorCode: " + ex.ErrorCode);
        log.Trace(MethodBase.GetCurrentMethod().Name, "ECBFltErrorMsg: " + ex.Message);
        throw sx;
      }
    }

    /// <summary>
    /// Uninstalls the driver
    /// </summary>
    public void Uninstall(ILogProvider log)
    {
      try
      {
        string driverInfo;
        // IsInstalled returns false while a reboot is pending, so an Uninstall in that state only
        // logs that the driver is not installed.
        if (this.IsInstalled(out driverInfo, log))
        {
          log.Trace(MethodBase.GetCurrentMethod().Name, "Uninstalling driver: " + driverInfo);
          bool reboot = false;
          CbFlt.CallbackFilter.UninstallDriver(ProductName, ref reboot);
          log.Trace(MethodBase.GetCurrentMethod().Name, "Driver uninstalled; reboot required: " + reboot);
          if (reboot)
          {
            // A pending reboot set here also blocks any later install through InstallIfRequired on
            // this instance.
            this.pendingReboot = true;
          }
        }
        else
        {
          log.Trace(MethodBase.GetCurrentMethod().Name, "Driver not installed, cannot uninstall");
        }
      }
      catch (ECBFltError ex)
      {
        // Unlike Install, the error details are put into the wrapper's Data entries as well as the
        // log.
        SystemException sx = new SystemException("Filter uninstallation failed", ex);
        sx.Data["DriverFilePath"] = this.driverFilePath;
        sx.Data["ECBFltErrorCode"] = ex.ErrorCode;
        sx.Data["ECBFltErrorMsg"] = ex.Message;
        log.Trace(MethodBase.GetCurrentMethod().Name, "Exception when uninstalling: " + sx);
        throw sx;
      }
    }
    #endregion

    #region Determining if install is needed

    /// <summary>
    /// Checks the driver vs api matching
    /// </summary>
    /// <returns>True if match</returns>
    public bool CheckDriverMatchesApi(string driverVersion, ILogProvider log)
    {
      try
      {
        // CodeBase is a file URI, so its path is unescaped before the directory is taken. The API
        // DLL is looked up in the same folder as this assembly.
        UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
        string apiDllPath = Paths.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), ApiDllFilename);
        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(apiDllPath);
        string apiDllVersion = string.Format("{0}.{1}.{2}.", vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart);
        log.Trace(MethodBase.GetCurrentMethod().Name, "Driver: " + driverVersion + " Api: " + apiDllVersion);
        log.Trace(MethodBase.GetCurrentMethod().Name, "Api dll: " + apiDllPath);

        return driverVersion.StartsWith(apiDllVersion);
      }
      catch (Exception e)
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "Exception", e);
        // Any failure, including a missing DLL, reads as a mismatch, which in InstallIfRequired
        // leads to an uninstall.
        return false;
      }
    }

    /// <summary>
    /// Installs the driver and checks for driver/API mismatch
    /// </summary>
    /// <param name="overrideFolder">Root program data folder where override file is located</param>
    /// <param name="log">Logging object</param>
    public void InstallIfRequired(string overrideFolder, ILogProvider log)
    {
      lock (this.installerLock)
      {
        try
        {
          log.Trace(MethodBase.GetCurrentMethod().Name, "DriverCheckDone: " + this.driverCheckDone);
          // Checked before driverCheckDone, so a pending reboot stops the check even after
          // ResetInstallationState.
          if (this.pendingReboot)
          {
            // reboot pending, don't come here again
            log.Trace(MethodBase.GetCurrentMethod().Name, "Not checking whether to install driver - Pending reboot detected");
            return;
          }

          if (this.driverCheckDone)
          {
            // check already done, don't come here again
            log.Trace(MethodBase.GetCurrentMethod().Name, "Not checking whether to install driver");
            return;
          }

          log.Trace(MethodBase.GetCurrentMethod().Name, "Checking driver installation");

          // Marked done before any work starts, so if a later step throws, the check is not
          // retried until ResetInstallationState.
          this.driverCheckDone = true;
          log.Trace(MethodBase.GetCurrentMethod().Name, "DriverCheckDone: " + this.driverCheckDone);

          string driverInfo;
          if (this.IsInstalled(out driverInfo, log))
          {
            log.Trace(MethodBase.GetCurrentMethod().Name, "Driver already installed: " + driverInfo);
            if (this.CheckDriverMatchesApi(driverInfo, log))
            {
              log.Trace(MethodBase.GetCurrentMethod().Name, "Driver version matches api");
              return;
            }

            log.Trace(MethodBase.GetCurrentMethod().Name, "Driver version does not match api, uninstalling using versioned tool");
            // Throws if the tool can't run or exits non-zero, and the catch below then logs it and
            // skips the reinstall. On success, control falls through to install the current
            // driver.
            this.UninstallWithVersionedTool(driverInfo, log);
          }

          // Reached when no driver is loaded or the old one was just removed. The file's presence
          // alone stops a reinstall; its content is not read.
          string preventReinstallOverrideFile = Paths.Combine(overrideFolder, FileAndFolderNames.PreventCbtDriverReinstall);
          if (File.Exists(preventReinstallOverrideFile))
          {
            log.Trace(MethodBase.GetCurrentMethod().Name, "PreventCbtDriverReinstall override present: " + preventReinstallOverrideFile);
            return;
          }

          // Check if WS2012 or WS2012R2
          if (!this.IsHostTypeSupported(log))
          {
            log.Trace(MethodBase.GetCurrentMethod().Name, "Host OS not supported for cbt driver installation");
            return; // no need to check altitude if OS does not support the driver
          }
          log.Trace(MethodBase.GetCurrentMethod().Name, "Host OS supported for cbt driver installation");

          // Check that altitude is available
          int altitude = Convert.ToInt32(DefaultAltitude);
          // IsDriverAltitudeAvailable throws rather than returning false when the query itself
          // fails, and that exception lands in the catch below.
          if (!this.IsDriverAltitudeAvailable(altitude, log))
          {
            log.Trace(MethodBase.GetCurrentMethod().Name, "Driver altitude is not available: " + altitude);
            return;
          }
          log.Trace(MethodBase.GetCurrentMethod().Name, "Driver altitude is available: " + altitude);
          
          bool reboot = false;
          log.Trace(MethodBase.GetCurrentMethod().Name, "Installing...");
          // Install throws on failure, which leaves driverCheckDone true and pendingReboot false.
          this.Install(ref reboot, log);
          if (reboot)
          {
            this.pendingReboot = true;
            log.Trace(MethodBase.GetCurrentMethod().Name, "PENDING REBOOT");
          }

          // Wait so driver can install
          Thread.Sleep(5000);

          // Reached after a fixed five-second pause taken while the lock is held, so concurrent
          // callers wait through it too.
          log.Trace(MethodBase.GetCurrentMethod().Name, "Installing...done");
        }
        catch (Exception e)
        {
          // Every exception from the steps above is logged and swallowed, so callers can't tell a
          // failed install from a skipped one.
          log.Trace(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
        }
      }
    }

    /// <summary>
    /// Uninstalls the cbt driver, called in the case that the driver is out of date!
    /// </summary>
    /// <param name="driverVersionToUninstall">Version number in format x.x.x.x</param>
    /// <param name="log">Logging object</param>
    private void UninstallWithVersionedTool(string driverVersionToUninstall, ILogProvider log)
    {
      try
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "Uninstalling driver version " + driverVersionToUninstall);
        // The tool is looked up in a folder named after the four-part driver version under
        // Drivers\Cbt in Program Files. An uninstall can only start if the tool for that exact
        // version is present there.
        string installProgramPath = Paths.Combine(Paths.Combine(Environment.GetEnvironmentVariable("PROGRAMFILES"), Paths.Combine(@"Lannoto\Lannoto Backup\Drivers\Cbt", driverVersionToUninstall)), "LannotoCbtInstall.exe");
        log.Trace(MethodBase.GetCurrentMethod().Name, "Tool to use: " + installProgramPath);
        log.Trace(MethodBase.GetCurrentMethod().Name, "Tool args: /uninstall");
        // Output is redirected and no shell is used, so the tool runs hidden and its stdout and
        // stderr can be logged on failure.
        Process p = Process.Start(new ProcessStartInfo(installProgramPath, "/uninstall") { CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, ErrorDialog = false, WindowStyle = ProcessWindowStyle.Hidden });
        if (p == null)
        {
          log.Trace(MethodBase.GetCurrentMethod().Name, "Error: failed to start uninstall tool in separate process");
          throw new Exception("Failed to start tool in separate process");
        }
        else
        {
          log.Trace(MethodBase.GetCurrentMethod().Name, "Getting stdout/stderr");
          // Both outputs are read to the end before WaitForExit, so these reads return only when
          // the tool closes its streams.
          string stdout = p.StandardOutput.ReadToEnd();
          string stderr = p.StandardError.ReadToEnd();
          log.Trace(MethodBase.GetCurrentMethod().Name, "Waiting for process exit...");
          p.WaitForExit();
          log.Trace(MethodBase.GetCurrentMethod().Name, "Waiting for process exit...done");
          if (p.ExitCode != 0)
          {
            log.Trace(MethodBase.GetCurrentMethod().Name, "Error - exit code is: " + p.ExitCode);
            log.Trace(MethodBase.GetCurrentMethod().Name, "Error - stderr: " + stderr);
            log.Trace(MethodBase.GetCurrentMethod().Name, "Error - stdout: " + stdout);
            // Any non-zero exit code is treated as failure, and the message carries the code and
            // both outputs.
            throw new Exception("Failed to uninstall Cbt driver, exit code: (" + p.ExitCode + ") " + stderr + "; " + stdout);
          }
          log.Trace(MethodBase.GetCurrentMethod().Name, "Cbt driver uninstalled");
        }
      }
      catch (Exception e)
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
        // Rethrown with its original stack, so InstallIfRequired's handler sees the real failure.
        throw;
      }
    }

    /// <summary>
    /// Sets the driver install path based on the Program Files path
    /// </summary>
    /// <param name="driverPath">Driver path including file name and ext</param>
    public void SetDriverInstallPath(string driverPath)
    {
      this.driverFilePath = driverPath;
    }

    /// <summary>
    /// Checks to see if the driver altitude is available or not
    /// </summary>
    /// <param name="altitudeToCheck">Altitude number</param>
    /// <param name="log">Log provider</param>
    /// <returns>True if altitude available</returns>
    public bool IsDriverAltitudeAvailable(int altitudeToCheck, ILogProvider log)
    {
      try
      {
        // The builder's capacity and the size argument are both 3072, which is the room the
        // wrapper gets for the list of installed filters that is logged below.
        StringBuilder filterList = new StringBuilder(3072);
        log.Trace("IsDriverAltitudeAvailable", "Checking altitude " + altitudeToCheck);
        bool isAvailable = FilterToolsWrapper.IsDriverAltitudeAvailable(altitudeToCheck, filterList, 3072);
        log.Trace("IsDriverAltitudeAvailable", "Altitude available? : " + isAvailable);
        log.Trace("IsDriverAltitudeAvailable", "List of all installed minifilter drivers: " + filterList);
        return isAvailable;
      }
      catch (Exception ex)
      {
        log.Trace("IsDriverAltitudeAvailable", "Exception: " + ex.Message);
        // Any failure is wrapped, so callers get a single exception type with the original as
        // InnerException.
        throw new Exception("Failed to check for driver altitude", ex);
      }
    }

    /// <summary>
    /// Returns the default Lannoto Altitude
    /// </summary>
    /// <returns>uint default altitude</returns>
    public uint GetLannotoAltitude()
    {
      return DefaultAltitude;
    }

    /// <summary>
    /// True only if some line equals AllowCluster, ignoring case. A line with surrounding spaces
    /// does not match, and the method throws if the file can't be opened.
    /// </summary>
    private bool CheckForClusterOverrideKeyword(string overrideFile)
    {
      using (StreamReader file = new StreamReader(overrideFile))
      {
        string inputLine;

        while ((inputLine = file.ReadLine()) != null)
        {
          if (inputLine.Equals("AllowCluster", StringComparison.OrdinalIgnoreCase))
          {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Checks whether the host OS version supports the driver
    /// </summary>
    /// <returns>True if supported</returns>
    public bool IsHostTypeSupported(ILogProvider log)
    {
      int major = Environment.OSVersion.Version.Major;
      int minor = Environment.OSVersion.Version.Minor;
      log.Trace(MethodBase.GetCurrentMethod().Name, "OS version: " + major + "." + minor);
      // Only Windows versions 6.3 and 6.2 pass, which the log lines label 2012 R2 and 2012. The
      // version comes from Environment.OSVersion.
      if (major == 6 && minor == 3)
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "OS type is Windows 2012R2");
        return true;
      }
      else if (major == 6 && minor == 2)
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "OS type is Windows 2012");
        return true;
      }
      else
      {
        log.Trace(MethodBase.GetCurrentMethod().Name, "OS type not supported");
        return false;
      }
    }
    #endregion
  }
}
