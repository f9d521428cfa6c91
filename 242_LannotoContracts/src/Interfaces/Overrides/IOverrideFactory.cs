/*
 * Declares a factory that creates and releases typed override readers bound to one file path.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.Overrides
{
    public interface IOverrideFactory
    {
        IOverride<T> CreateOverride<T>(ILogProvider logProvider, string filePath);
        void Release<T>(IOverride<T> @override);
    }

    public interface IOverrideProvider : System.IDisposable
    {
        Data.Overrides.OverrideSettings GetOverrides();
    }

    /// <summary>
    /// T is covariant, so IOverride&lt;Derived&gt; converts to IOverride&lt;Base&gt;.
    /// </summary>
    public interface IOverride<out T>
    {
        bool FileExists();
        T GetValue(bool fromJson = false);
        void ArchiveFile();
    }
}
