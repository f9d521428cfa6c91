using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System;

namespace Lannoto.Providers.SblStore
{
    /// <summary>
    /// This Token Provider must only be used for operations running within the same process as the SbdAdmin Service 
    /// It must never be registered to a component outside of this process, e.g. a call from the client Admin DeDup Provider
    /// </summary>
    public sealed class SblAdminStoreAuthTokenProvider : IStoreAuthTokenProvider
    {
        /// <summary>
        /// The private constructor means Instance is the only object of this class.
        /// </summary>
        private SblAdminStoreAuthTokenProvider()
        {
        }

        public static readonly SblAdminStoreAuthTokenProvider Instance = new SblAdminStoreAuthTokenProvider();

        /// <inheritdoc/>
        public void AddAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            // Guid.Parse throws ArgumentNullException for a null jobId and FormatException for a
            // malformed one, before any service is created.
            SblAdminHelper.AddAuthToken(Guid.Parse(jobId), authToken);
        }

        /// <inheritdoc/>
        public void RemoveAuthToken(string jobId, string authToken, ILogProvider logProvider)
        {
            SblAdminHelper.RemoveAuthToken(Guid.Parse(jobId), authToken);
        }
    }
}
