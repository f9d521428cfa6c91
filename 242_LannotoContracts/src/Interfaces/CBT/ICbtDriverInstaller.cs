using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.CBT
{
    public interface ICbtDriverInstaller
    {
        /// <summary>
        /// IsInstalled - checks to see if a compatibile verison of the driver is installed, but does not check if it is running.
        /// </summary>
        /// <param name="driverInfo">driver version</param>
        bool IsInstalled(out string driverInfo, ILogProvider log);

        void Uninstall(ILogProvider log);

        bool CheckDriverMatchesApi(string driverVersion, ILogProvider log);

        /// <summary>
        /// overrideFolder replaces the default driver source folder.
        /// </summary>
        void InstallIfRequired(string overrideFolder, ILogProvider log);

        void SetDriverInstallPath(string driverPath);

        bool IsHostTypeSupported(ILogProvider log);

        /// <summary>
        /// Checks whether a filter altitude is free before installing at it.
        /// </summary>
        bool IsDriverAltitudeAvailable(int altitudeToCheck, ILogProvider log);

        uint GetLannotoAltitude();

        /// <summary>
        /// Clears cached install state so the next check queries the system again.
        /// </summary>
        void ResetInstallationState();
    }
}
