/*
 * Declares logging at info, error, trace and debug levels, plus a label builder that works from
 * type, method and optional parameters.
 */
using System.Runtime.CompilerServices;

namespace WelleRix.Sdk.Contracts.Interfaces.Logging
{
    public interface ILogProvider
    {
        string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null);
        /// <summary>
        /// Info and Error fill methodName from the caller through CallerMemberName, whereas Trace
        /// and Debug require it explicitly.
        /// </summary>
        void Info(string message, [CallerMemberName] string methodName = "");
        void Error(System.Exception ex, string message = null, [CallerMemberName] string methodName = "");
        void Trace(string methodName, string message);
        void Trace(System.Exception ex, string methodName, string message = null);
        void Debug(string methodName, string message);
        void Debug(System.Exception ex, string methodName, string message = null);
    }
}
