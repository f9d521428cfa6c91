/*
 * Reads VMware virtual machine configuration files and converts their disks, maps a host version
 * string to a host operating system type, and answers several Windows and Hyper-V questions with
 * fixed values. GetOperatingSystem and GetOsVersion both pass through GetVersion with their own
 * method handle. Log sends text to the log provider when one is set, and also prints it to the
 * console in interactive sessions.
 */
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;
using System.Linq;
using Lannoto.Base.Streams;
using Lannoto.Providers.Vmware.Helpers;
using Vim25Api;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    /// <summary>
    /// Implementation of IHostEnvironmentProvider to interact with a VMware host. 
    /// </summary>
    public partial class VmwareHostEnvironmentProvider : IHostEnvironmentProvider
    {
        /// <summary>
        /// Never checked for null by the constructor, so every logging path must first check it, as
        /// Log does.
        /// </summary>
        private readonly ILogProvider logProvider;
        public VmwareHostEnvironmentProvider(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }
        
        #region Custom VMware Backup
        public List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks(Host host, string configFilePath)
        {
            // The configuration is copied into memory in full, and the file stream is closed
            // before deserializing begins.
            using var configAsMemoryStream = new MemoryStream();

            using (var fileStream = new AltFileStream(configFilePath, AltFileStream.OpenMode.ReadOnly))
            {
                // The buffer is sized to the whole file length, and that many bytes are copied
                // into the memory stream.
                var payload = new byte[fileStream.Length];
                fileStream.Read(payload, 0, (int)fileStream.Length);
                configAsMemoryStream.Write(payload, 0, (int)fileStream.Length);
            }

            var vmConfig = Helpers.VirtualMachineHelper.DeserializeVirtualMachineConfig(configAsMemoryStream);
            // Only devices of type Vim25Api.VirtualDisk are kept from the hardware device list, so
            // controllers and other devices are left out before conversion.
            return Helpers.VirtualDiskHelper.ConvertToLannotoVirtualDisks(vmConfig.hardware.device.OfType<Vim25Api.VirtualDisk>().ToList());
        }

        #endregion

        public HostOperatingSystemType GetOperatingSystem(HostBase host)
        {
            var mB = MethodBase.GetCurrentMethod();
            var retVal = GetVersion(host, mB);

            // Both null and empty version strings give Unknown.
            if (String.IsNullOrEmpty(retVal))
            {
                return HostOperatingSystemType.Unknown;
            }

            // Prefix matching means "6.7.0" gives VSphere67, while a version such as "5.1" or
            // "10.0" matches no branch and falls through to Unknown. No prefix is a prefix of
            // another, so the order of the checks does not change the result.
            if (retVal.StartsWith("5.5"))
            {
                return HostOperatingSystemType.VSphere55;
            }

            if (retVal.StartsWith("6.0"))
            {
                return HostOperatingSystemType.VSphere60;
            }
            if (retVal.StartsWith("6.5"))
            {
                return HostOperatingSystemType.VSphere65;
            }
            if (retVal.StartsWith("6.7"))
            {
                return HostOperatingSystemType.VSphere67;
            }
            if (retVal.StartsWith("7.0"))
            {
                return HostOperatingSystemType.VSphere70;
            }
            if (retVal.StartsWith("8.0"))
            {
                return HostOperatingSystemType.VSphere80;
            }
            if (retVal.StartsWith("9.0"))
            {
                return HostOperatingSystemType.VSphere90;
            }

            return HostOperatingSystemType.Unknown;
        }

        public (string version, string name, string releaseId) GetOsVersion(HostBase host)
        {
            var mB = MethodBase.GetCurrentMethod();
            // The method handle passed in gives GetVersion the caller's method for context.
            var retVal = GetVersion(host, mB);

            // Only the version is filled; name and release id are always empty.
            return (retVal, string.Empty, string.Empty);
        }

        /// <summary>
        /// Always returns false, whatever arguments are passed.
        /// </summary>
        public bool IsWindows10(string hostAddress, string username, string password)
        {
            return false;
        }

        #region Azure Stack HCI
        /// <summary>
        /// Always returns false, and throwOnError has no effect.
        /// </summary>
        public bool IsAzureStackHci(HostBase h, bool throwOnError)
        {
            return false;
        }
        #endregion

        #region Hyper-V overrides
        /// <summary>
        /// If there is no log provider, the method returns at once, so nothing is printed to the
        /// console either.
        /// </summary>
        private void Log(MethodBase methodBase, string text, Exception ex = null)
        {
            if (logProvider == null)
                return;

            if (ex == null)
                logProvider.Trace(this, methodBase, text);
            else
                logProvider.Trace(this, methodBase, text, ex);

            // Echoes the text to the console only in a user-interactive process, not in a service.
            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }

        /// <summary>
        /// Goes through the same ShutDownVirtualMachine path as a normal shutdown.
        /// </summary>
        public void GracefullyShutDownVirtualMachine(Host host, VirtualMachine vm)
        {
            ShutDownVirtualMachine(host, vm);
        }        

        #region HyperV Backup 2.0

        /// <summary>
        /// Always returns null.
        /// </summary>
        public string GetMaxConfigurationSupportedVersion(HostBase host)
        {
            return null;
        }
        #endregion
        #endregion
    }
}
