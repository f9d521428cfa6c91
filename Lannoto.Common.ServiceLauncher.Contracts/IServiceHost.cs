using System;

namespace Lannoto.Common.ServiceLauncher.Contracts
{
    /// <summary>
    /// What the service host offers the plugins it starts: logging into the host's log and the
    /// folder that holds its settings.
    /// </summary>
    public interface IServiceHost
    {
        void LogEvent(string message, int eventId);

        void LogException(IServicePlugin plugin, Exception exception);

        void LogException(string pluginName, Exception exception);

        void LogWarning(string message, int eventId);

        string GetConfigFolder();
    }
}
