using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Castle;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Resources.Strings;
using Lannoto.Store.Operation.Genesis;
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;

namespace Lannoto.Providers.Security
{
    /// <summary>
    /// Certificate validation exception helpers.
    /// </summary>
    public static class SecurityExceptionHelper
    {
        /// <summary>
        /// Determines whether an exception indicates a certificate validation failure:
        /// any exception in its chain is a WebException with a Status of WebExceptionStatus.TrustFailure.
        /// </summary>
        public static bool IsCertificateValidationFailure(Exception ex)
        {
            // Every exception in the chain is inspected, so a trust failure wrapped in other
            // exceptions is still detected.
            return ex.All().Any(current => (current as System.Net.WebException)?.Status == WebExceptionStatus.TrustFailure);
        }

        /// <summary>
        /// Creates an exception describing a certificate validation failure.
        /// </summary>
        public static CommunicationException CreateCertificateValidationException(string errorKey, Exception innerException, params string[] arguments)
        {
            // The error key is passed both to the LannotoError and as the CommunicationException
            // message.
            var lannotoError = new LannotoError(errorKey, typeof(Exceptions), innerException, arguments);
            var exception = new CommunicationException(errorKey, lannotoError)
            {
                Data = { ["LannotoHide"] = true }
            };
            return exception;
        }
    }

    /// <summary>
    /// Copies the revocation setting from the security options into the process-wide
    /// ServicePointManager, which affects every later HTTPS connection.
    /// </summary>
    public static class SecurityOptionsHelper
    {
		/// <summary>
		/// Applies the settings from the security options.
		/// </summary>
		public static void ApplySecurityOptions(Inception inception)
        {
            try
            {
                // Despite its name, this value switches revocation checking on when true; false
                // turns it off and logs a warning.
                using (var optionWrapper = inception.GetOptions<ISecurityOptions>(false))
                {
                    bool insecureLocalTest = optionWrapper.Component.CheckCertificateRevocationList;

                    ServicePointManager.CheckCertificateRevocationList = insecureLocalTest;
                    if (!insecureLocalTest)
                    {
                        Tracer.Warn("Certificate revocation checking is disabled by SecurityOptions", typeof(SecurityOptionsHelper), nameof(ApplySecurityOptions));
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to apply SecurityOptions; certificate revocation checking is " + (ServicePointManager.CheckCertificateRevocationList ? "enabled" : "disabled"), ex, typeof(SecurityOptionsHelper), nameof(ApplySecurityOptions));
            }
        }
	}
}
