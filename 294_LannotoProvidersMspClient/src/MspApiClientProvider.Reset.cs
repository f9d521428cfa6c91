/*
 * Clears the MSP API client's saved state: the stored previous-infrastructure sync file, the
 * cached agent authentication and MSP details, and the running timer.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.MspClient;

namespace Lannoto.Providers.MspClient {
    public partial class MspApiClientProvider : IMspApiClientProvider {
        public void ResetInfrastructure() {
            lock(infrastructureLock) {
                // The file is deleted only when this lookup returns data; a null result returns
                // early and leaves the file in place.
                previousInfrastructureData = GetPreviousInfrastructureData();
                if (previousInfrastructureData == null) {
                    return;
                }

                if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath)) {
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath);
                }

                previousInfrastructureData = null;
            }
        }

        public void ResetAuthenticationDetails() {
            AgentAuthenticationDetails = null;
            AgentRsaKey = null;
            AgentMspDetails = null;
            mspDetailsIndicateMspIsManagedByVellaRel = false;
            AgentLoginDetails = null;
            // The CMC rule provider's API instance is reset along with the cached details.
            providerFactory.CmcRuleProvider.ResetApiInstance();
        }

        public void Stop() {
            // A null timer is skipped, so calling Stop when no timer exists does nothing.
            if (timer != null) {
                timer.Stop();
                timer.Dispose();
            }
        }
    }
}
