/*
 * Builds the few services a REST host uses. The constructor eagerly wires brand manager, profile
 * folder provider and trace manager in that order, while the backup path provider and password
 * hashing are built on first read and then reused. Dispose releases the trace manager.
 */
using System;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;

namespace Lannoto.Factories
{
    public class RestServiceProviderFactory : IDisposable
    {
        /// <summary>
        /// Order matters: each object is constructed from the one created just before it.
        /// </summary>
        public RestServiceProviderFactory()
        {
            this.productBrandManager = new ProductBrandManager("");
            this.profileFolderProvider = new ProfileFolderProvider(this.productBrandManager, null);
            this.traceManager = new RestServiceTraceManager(this.profileFolderProvider);
        }

        public IProductBrandManager ProductBrandManager => this.productBrandManager;

        public IProfileFolderProvider ProfileFolderProvider => this.profileFolderProvider;

        public RestServiceTraceManager TraceManager => this.traceManager;

        /// <summary>
        /// The first read creates the provider from the brand manager that the constructor built.
        /// </summary>
        public IBackupPathProviderV7 BackupPathProvider => backupPathProvider
                                                           ?? (backupPathProvider = new BackupPathProviderV7(this.ProductBrandManager));

        public IPasswordSecurity PasswordSecurity => passwordSecurity
                                                     ?? (passwordSecurity = new Base.Utilities.Hashes.HashTools());

        /// <summary>
        /// The cast reaches VarietyTraceManager's Dispose; the constructor always assigns
        /// traceManager, so the null check only guards against a cast yielding null.
        /// </summary>
        public void Dispose()
        {
            ((VarietyTraceManager<RestServiceTraceManager.Variety>)this.traceManager)?.Dispose();
        }

        private readonly IProductBrandManager productBrandManager;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly RestServiceTraceManager traceManager;
        private IBackupPathProviderV7 backupPathProvider;
        private IPasswordSecurity passwordSecurity;
    }
}
