using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.Overrides;

namespace Lannoto.Services.Agent.Factory.Override
{
    /// <summary>
    /// Generates <see cref="IOverride{T}"/> type instances.
    /// </summary>
    public class OverrideFactory: IOverrideFactory
    {
        /// <summary>
        /// Creates an <see cref="IOverride{T}"/> type instance based on the parameters.
        /// </summary>
        /// <typeparam name="T">The type of override to generate.</typeparam>
        /// <param name="logProvider">The log-keeper.</param>
        /// <param name="filePath">The path to the CSV override file.</param>
        /// <returns>An <see cref="IOverride{T}"/> type instance.</returns>
        public IOverride<T> CreateOverride<T>(ILogProvider logProvider, string filePath)
        {
            // A new override is created per call for the given CSV path. Nothing is cached.
            return new Providers.Overrides.Override<T>(logProvider: logProvider, filePath: filePath);
        }

        /// <summary>
        /// Nothing to release, because the override holds nothing this factory disposes.
        /// </summary>
        public void Release<T>(IOverride<T> @override)
        {
        }
    }
}
