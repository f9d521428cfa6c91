/*
 * Holds Azure settings for the storage providers. Initialize copies the account name and the key
 * vault endpoint from environment variables into protected fields, and the read-only properties
 * expose those fields. The other properties are plain auto-properties.
 */
namespace Lannoto.Store.Foundation.Providers.Azure.Config {

    using System;

    using Lannoto.Common.Tracing;
    using Lannoto.Store.Foundation.Contracts;

    using Castle.Core.Logging;

    public partial class AzureAppConfigurationProvider : IAzureConfigurationProvider {

        #region Fields

        protected string    AccountName;
        protected Uri       VaultUri;

        #endregion

        #region Constructors

        public AzureAppConfigurationProvider(ILogger logger) {
            Logger = logger;
        }

        #endregion

        #region IAzureConfigurationProvider Members

        /// <summary>
        /// AzureAccountName and VaultURI return null until this runs. If AZURE_KEYVAULT_ENDPOINT is
        /// unset, GetEnvironmentVariable returns null and the Uri constructor throws on null.
        /// </summary>
        public virtual void Initialize() {
            AccountName = Environment.GetEnvironmentVariable("AZURE_ACCOUNT_NAME");
            VaultUri = new Uri(Environment.GetEnvironmentVariable("AZURE_KEYVAULT_ENDPOINT"));
        }

        #endregion
        #region Properties

        public string           AzureAccountName => AccountName;
        public string           ConnectionString { get; set; }
        public bool             HasCustomRetryPolicy { get; set; }
        public bool             HasContainerCreationPermission { get; set; }
        public ILogger          Logger { get; set; }
        public ITracer          Tracer { get; set; }
        public Uri              VaultURI => VaultUri;

        #endregion

    }

}
