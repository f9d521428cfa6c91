using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Backup;
using Lannoto.Common.Tracing;

namespace Lannoto.Contracts.OffsiteServer.Service
{
    /// <summary>
    /// Protocol version descriptors, compatibility checks and the error text returned when a
    /// client's protocol version is not accepted.
    /// </summary>
    public static class ServiceVersions
    {
        /// <summary>
        /// Stands in for a missing client version so the checks never compare against null; product
        /// is empty and both numbers are -1.
        /// </summary>
        private static readonly ProductProtocolVersion NoProductVersion = new ProductProtocolVersion(string.Empty, -1, -1);

        public static class Current
        {
            public static readonly ProductProtocolVersion Vmb = new ProductProtocolVersion("RENTEVAN", 9, 1);
            public static readonly ProductProtocolVersion Obs = new ProductProtocolVersion("AOS", 9, 1);
        }

        public static class ObsVersions
        {
            public static readonly ProductProtocolVersion Obs90 = new ProductProtocolVersion("AOS", 9, 0);

            public static readonly ProductProtocolVersion Obs91 = new ProductProtocolVersion("AOS", 9, 1);
        }

        public static class RentevanVersions
        {
            public static readonly ProductProtocolVersion Vmb90 = new ProductProtocolVersion("RENTEVAN", 9, 0);

            public static readonly ProductProtocolVersion Vmb91 = new ProductProtocolVersion("RENTEVAN", 9, 1);
        }

        /// <summary>
        /// First field of the incompatibility message, which is built as code, expected version and
        /// actual version joined by "|^|".
        /// </summary>
        public const string IncompatibleVersionAlterr = "ALTERR_SERVICEVERSION_001";

        /// <summary>
        /// This method is provided for backward compatibility reasons.
        /// 
        /// In VMB 7.4.x, 8.0.x, 8.0.10 the metadata version field was not set yet but it is guaranteed
        /// that all VMB versions are running the same protocol version, and therefore has to be considered compatible.
        /// 
        /// The same VMB instances will also send protocol version info in the future which is (for them) actually unnecessary
        /// but we need to write this logic in a way that it's applicable as a failsafe too.
        /// 
        /// This is a workaround for a known bug in preexisting/already released versions.
        /// </summary>
        /// <param name="version">May be null.</param>
        /// <returns>Mandatory product version. Never null.</returns>
        public static ProductProtocolVersion MakeMandatory(ProductProtocolVersion version)
        {
            return version ?? NoProductVersion;
        }

        public static bool IsSupported(ProductProtocolVersion actualVersion, ProductProtocolVersion expectedVersion, out ProductProtocolVersion mandatoryActualVersion)
        {
            if (expectedVersion == null)
            {
                throw new ArgumentNullException("expectedVersion");
            }

            // A null actual version becomes NoProductVersion here, so the caller gets a non-null
            // value back through the out parameter.
            mandatoryActualVersion = MakeMandatory(actualVersion);

            // Whether -1.-1 counts as supported is decided by ProductProtocolVersion.IsSupported,
            // not by this class.
            return expectedVersion.IsSupported(mandatoryActualVersion);
        }

        public static void CheckSupported(ProductProtocolVersion actualVersion, ProductProtocolVersion expectedVersion)
        {
            ProductProtocolVersion mandatoryActualVersion;
            // On failure the log records the raw actual version, while the exception text carries
            // the mandatory one, so a null shows up as NoProductVersion only in the message.
            if (!IsSupported(actualVersion, expectedVersion, out mandatoryActualVersion))
            {
                Tracer.Error(
                    "Protocol version mismatch",
                    new Dictionary<string, object>
                    {
                        { "Expected", expectedVersion },
                        { "Actual", actualVersion }
                    },
                    typeof(ServiceVersions),
                    "CheckSupported");

                // The message is split on "|^|" into three fields; changing the separator or the
                // order of the fields changes the format every receiver of this text sees.
                throw new Exception(string.Format(
                    "{0}|^|{1}|^|{2}",
                    IncompatibleVersionAlterr,
                    expectedVersion,
                    mandatoryActualVersion));
            }
        }

        public static void CheckObsVersion(ProductProtocolVersion actualVersion)
        {
            // Both OBS checks currently expect 9.0, not Current.Obs, which is 9.1.
            CheckSupported(actualVersion, ServiceVersions.ObsVersions.Obs90);
        }
        
        public static void CheckObsVersionForReplication(ProductProtocolVersion actualVersion)
        {
            CheckSupported(actualVersion, ServiceVersions.ObsVersions.Obs90);
        }

        public static bool IsAnySupported(ProductProtocolVersion actualVersion, IEnumerable<ProductProtocolVersion> expectedVersions)
        {
            // An empty sequence is rejected with the same exception type as null, so no check ever
            // passes without any expected version.
            if (expectedVersions == null || !expectedVersions.Any())
            {
                throw new ArgumentNullException("expectedVersions");
            }

            // Enumerates the sequence again, so a lazily built enumerable is evaluated more than
            // once; true as soon as any one expected version accepts the actual version.
            return expectedVersions.Any(
                expectedVersion =>
                    {
                        ProductProtocolVersion mandatoryActualVersion;
                        return IsSupported(actualVersion, expectedVersion, out mandatoryActualVersion);
                    });
        }

        public static void CheckAnySupported(ProductProtocolVersion actualVersion, IEnumerable<ProductProtocolVersion> expectedVersions)
        {
            if (!IsAnySupported(actualVersion, expectedVersions))
            {
                Tracer.Error(
                    "Protocol version mismatch",
                    new Dictionary<string, object>
                    {
                        { "Expected", expectedVersions },
                        { "Actual", actualVersion }
                    },
                    typeof(ServiceVersions),
                    "CheckAnySupported");

                // Try to find expected version for the given product
                var expectedVersion = expectedVersions
                                          .FirstOrDefault(v => string.Equals(v.Product, MakeMandatory(actualVersion).Product, StringComparison.OrdinalIgnoreCase))
                                      ?? expectedVersions.First();

                throw new Exception(string.Format(
                    "{0}|^|{1}|^|{2}",
                    IncompatibleVersionAlterr,
                    expectedVersion,
                    MakeMandatory(actualVersion)));
            }
        }
    }
}
