/*
 * Verifies signed license keys offline and talks to remote licensing, update, blacklist and
 * subscription cart services over HTTP. A signed key is split into an RSA signature and a Base64
 * payload. Whichever of the two configured public keys verifies it decides how the payload is
 * read: as a pipe-separated perpetual record or as a JSON subscription refresh key. Either reader
 * fills in a LicenseDetails object that VerifyLicenseKey first creates with permissive defaults.
 * Trial keys are built locally, activation and CBT reports run on background delegates, and the
 * portal calls go through MapRequest or the generic IssueRequestAndGetResponse helpers. Endpoints
 * and API keys are fields fixed at construction, switched by the testing flag or by a connection
 * override.
 */
using Lannoto.Common.Tracing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.PortalModels.SubscriptionApi.LicenseFunction;
using Newtonsoft.Json;
using System.Threading;
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using static Lannoto.PortalModels.SubscriptionApi.TypeClasses.EnduserSubscType;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.SPLA;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Overrides;
using WelleRix.Contracts.Dto.PublicApi.Licensing;
using Lannoto.Base.Utilities.DataSerializers;

using Lannoto.Contracts.Data.Licensing;
using Lannoto.Providers.Licensing.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using CartFunction = Lannoto.PortalModels.SubscriptionApi.CartFunction;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using ProductPollingActionType = Lannoto.Vmb.SharedContracts.Data.Licensing.ProductPollingActionType;
using EndUserSubscriptionType = Lannoto.Vmb.SharedContracts.Data.Licensing.EndUserSubscriptionType;
using Version = System.Version;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using CheckForUpdateResponse = Lannoto.PortalModels.SubscriptionApi.LicenseFunction.CheckForUpdateResponse;

namespace Lannoto.Providers.Licensing
{
    /// <summary>
    ///     Provides licensing services
    /// </summary>
    public class Licensing : ILicensing
    {
        /// <summary>
        /// Delegate to activate a License Key
        /// </summary>
        /// <param name="actionType">The Product Poll Action Type (New, Existing, Upgrade etc)</param>
        /// <param name="trackingCode">The tracking code used to generate the license key</param>
        /// <param name="hostType">The Type of Host (Physical, Virtual)</param>
        /// <param name="productVersion">The product version (APS / VMB etc)</param>
        /// <param name="licenseKey">The License Key</param>
        /// <param name="installId">The Install ID</param>
        /// <param name="hostInstallId">The Host Install ID</param>
        private delegate void ActivateLicenseKeyDelegate(ProductPollingActionType actionType, string trackingCode, int hostType, string productVersion, string licenseKey, string installId, string hostInstallId);

        /// <summary>
        /// Signature used with BeginInvoke in SafeCbtCallHomeAsync so that CbtCallHome runs off the
        /// caller's thread.
        /// </summary>
        private delegate void CbtCallHomeDelegate(Lannoto.Contracts.Data.CBT.CbtProductDetailsCallHomeInfo productDetailsCallHome, Lannoto.Contracts.Data.CBT.CbtJobDetailsCallHomeInfo jobDetailsCallHome);

        /// <summary>
        /// Backing store for DownloadId; it starts as an empty string and is read or written only
        /// through that property in this class.
        /// </summary>
        private string downloadId = string.Empty;
        
        /// <summary>
        ///     Public key used to verify license key signature that was generated on portal
        /// </summary>
        private readonly string perpetualLicensePublicKey;

        /// <summary>
        /// Second RSA public key in XML form. VerifyLicenseKey tries it only after
        /// perpetualLicensePublicKey fails to verify, and a match marks the key as a subscription
        /// license. Both keys must be non-empty, or VerifyLicenseKey throws before it looks at the
        /// key.
        /// </summary>
        private readonly string subscriptionLicensePublicKey;

        /// <summary>
        ///     Secret used to authenticate this API call.
        /// </summary>
        private string apApiKey = "<AP_API_KEY>";

        /// <summary>
        ///     Url of API used to retrieve product registration details. These are needed to extract
        ///     customer registration details and the support PIN
        /// </summary>
        private string apSmaUrl = "https://licensing-portal.example/prodextweb/api/ProductNotifier/SMARenewal";
        /// <summary>
        /// Endpoint posted to by BlackListLicensesCheck; the constructor replaces it with a
        /// development endpoint when the testing flag is set.
        /// </summary>
        private string blackListLicensesURl = "https://licensing-portal.example/prodextweb/api/ProductNotifier/CheckLicenseBlackListStatus";

        /// <summary>
        /// Endpoint posted to by CheckForUpdate; the testing flag switches it in the same way.
        /// </summary>
        private string checkForUpdatesUrl = "https://licensing-portal.example/prodextweb/api/ProductNotifier/GetProductDetails";

        /// <summary>
        /// Set once in the constructor; its only effect here is choosing the development AP key and
        /// portal endpoints.
        /// </summary>
        private readonly bool testing;

        /// <summary>
        /// Never null after construction, because a null argument is replaced with a
        /// BlankLogProvider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Supplies the agent id. Subscription refresh keys must match it, and GetLicensingUrls,
        /// ToggleAutoRenew and ValidateSubscriptionLicense send it or require it.
        /// </summary>
        private readonly IWindowsConnectionProvider windowsConnectionProvider;

        /// <summary>
        /// Read in the constructor for the subscription API connection override and kept
        /// afterwards.
        /// </summary>
        private readonly IOverrideProvider overrideProvider;

        /// <summary>
        /// May be null. RetrieveVellarelLinks and GetCustomerEntityType treat null the same way as
        /// an uninitialised provider.
        /// </summary>
        private readonly IMspProvider mspProvider;

        /// <summary>
        ///     The minimum trial period for VMB
        /// </summary>
        private readonly DateTime minimumTrialPeriod = DateTime.Today.AddDays(30);

        /// <summary>
        /// Sent as the X-API-KEY header on every subscription portal call. The constructor replaces
        /// it only when the override supplies both a key and a base URL.
        /// </summary>
        private string subscriptionLicensesApiKey = "<SUBSCRIPTION_API_KEY>";

        /// <summary>
        /// Base address to which the cart and license calls append their paths; the override can
        /// replace it, but only together with the key.
        /// </summary>
        private string subscriptionLicensesBaseUrl = "https://subscriptions.example/";

        /// <summary>
        /// Plain read/write wrapper over downloadId, with no validation or change notification.
        /// </summary>
        public string DownloadId
        {
            get { return downloadId; }
            set { downloadId = value; }
        }

        /// <summary>
        /// Only windowsConnectionProvider and overrideProvider are checked for null here. The two
        /// public keys may be null or empty; VerifyLicenseKey reports that when it is called, not
        /// at construction.
        /// </summary>
        public Licensing(string perpetualLicensePublicKey, string subscriptionLicensePublicKey, ILogProvider logProvider, bool testing, IWindowsConnectionProvider windowsConnectionProvider, IOverrideProvider overrideProvider, IMspProvider mspProvider = null)
        {
            if (windowsConnectionProvider == null)
            {
                throw new ArgumentNullException("windowsConnectionProvider");
            }

            if (overrideProvider == null)
            {
                throw new ArgumentNullException("overrideProvider");
            }

            this.perpetualLicensePublicKey = perpetualLicensePublicKey;
            this.subscriptionLicensePublicKey = subscriptionLicensePublicKey;
            // A null log provider is replaced by BlankLogProvider, so every later
            // logProvider.Trace call can run without a null check.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.testing = testing;

            this.windowsConnectionProvider = windowsConnectionProvider;
            this.overrideProvider = overrideProvider;
            // Stored as given, including null, because the parameter is optional.
            this.mspProvider = mspProvider;
            
            // The override is read once here and copied into fields, so a later change to it does
            // not affect an instance that already exists.
            var portalSubscriptionLicenseApiConnectionParametersOverride = overrideProvider.GetOverrides().ApPortalEndUserSubscriptionApiConnectionParametersOverride.GetValue(true);
            // Both the key and the base URL must be non-empty for the override to apply. A
            // half-filled override leaves both defaults in place, so an overridden key is never
            // paired with a default URL or the reverse.
            if (portalSubscriptionLicenseApiConnectionParametersOverride != null && 
                !string.IsNullOrEmpty(portalSubscriptionLicenseApiConnectionParametersOverride.SubscriptionLicensesApiKey) && 
                !string.IsNullOrEmpty(portalSubscriptionLicenseApiConnectionParametersOverride.SubscriptionLicensesBaseUrl))
            {
                subscriptionLicensesApiKey = portalSubscriptionLicenseApiConnectionParametersOverride.SubscriptionLicensesApiKey;
                subscriptionLicensesBaseUrl = portalSubscriptionLicenseApiConnectionParametersOverride.SubscriptionLicensesBaseUrl;
            }

            // The testing flag swaps the AP key and the three portal endpoints but leaves the
            // subscription API settings alone; only the override can change those.
            if (testing)
            {
                apApiKey = "<AP_TEST_API_KEY>";
                apSmaUrl = "http://dev-licensing-portal.example/prodextweb/api/ProductNotifier/SMARenewal";
                blackListLicensesURl = "http://dev-licensing-portal.example/prodextweb/api/ProductNotifier/CheckLicenseBlackListStatus";
                checkForUpdatesUrl = "http://dev-licensing-portal.example/prodextweb/api/ProductNotifier/GetProductDetails";
            }
        }

        /// <summary>
        /// Failure is reported twice: failureReason is set, and then an exception carrying an
        /// ALTERR code is thrown. Out parameters write straight through to the caller's variables,
        /// so a caller that catches the exception can still read failureReason and, once it has
        /// been created, the partly filled licenseDetails. On success
        /// licenseDetails.CannotUseLicenseKeyReason is set to the final reason, None.
        /// </summary>
        public void VerifyLicenseKey(string signedLicenseKey, bool deactivated, DateTime? deactivationDate,
            out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason)
        {
            failureReason = CannotUseLicenseKeyReason.None;

            // Checked before the key is touched, so a misconfigured instance fails with
            // TheGivenKeyConfigurationIsInvalid even for a well-formed key.
            if (String.IsNullOrEmpty(this.perpetualLicensePublicKey) ||
                String.IsNullOrEmpty(this.subscriptionLicensePublicKey))
            {
                failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                throw new Exception("ALTERR_LICENSINGPROVIDER_006");
            }

            // Line breaks and literal <BR> markers are removed so that the fixed 172-character
            // split below falls on the signature boundary even when the key was wrapped or pasted
            // from markup.
            signedLicenseKey = signedLicenseKey.Trim();
            signedLicenseKey = signedLicenseKey.Replace("\n", "");
            signedLicenseKey = signedLicenseKey.Replace("\r", "");
            signedLicenseKey = signedLicenseKey.Replace("<BR>", "");

            try
            {
                // If the whitespace helper fails, the failure is only traced; the key then goes on
                // with just the removals above.
                signedLicenseKey = StringUtilities.RemoveAllWhitespace(signedLicenseKey);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Failed to remove White Spaces.  ERROR: " + ex.Message);
            }

            // The defaults are permissive: every feature except the cloud console and cloud backup
            // is on, the limits are int.MaxValue, and Verified is false. The deserializers
            // overwrite only what the key specifies, so any field a short perpetual record omits
            // keeps the value set here.
            licenseDetails = new LicenseDetails
            {
                Verified = false,
                TrialStartDate = null,
                HciTrialEndDate = null,
                Edition = LicenseKeyEdition.None,
                SignedLicenseKey = signedLicenseKey,
                LicenseKey = "",
                SponserText = "",
                SponserUrl = "",
                SponsorLogo = "",
                ValidTill = null,
                ExpiryDate = null,
                Version = new Version(),
                ActivationsAllowed = 0,
                AllowedGuests = int.MaxValue,
                AllowedBackInTimeRestore = int.MaxValue,
                AllowRestoreAs = true,
                AllowRestoreImport = true,
                AllowFileLevelRestore = true,
                AllowClusterSupport = true,
                AllowEncryption = true,
                AllowExchangeRestore = true,
                AllowOffsiteCopies = true,
                AllowCentralManagementConsole = true,
                AllowDeduplication = true,
                AllowInstantBoot = true,
                AllowCloudManagementConsole = false,
                AllowCloudBackup = false,
                Spla = false,
                OfflineMode = false,
                Deactivated = deactivated,
                DeactivationDate = deactivationDate,
                TechnicalContact = "",
                DefaultLicense = false,
                SubscriptionStatus = Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.Unknown,
                CanAutoRenew = false
            };

            // The first 172 characters hold the Base64 RSA signature: a 1024-bit RSA signature is
            // 128 bytes, which Base64 writes as 172 characters. The test uses <=, so a key of
            // exactly 172 characters, with no payload after it, is rejected.
            const int licenseKeyLen = 172;
            if (signedLicenseKey.Length <= (licenseKeyLen + 0))
            {
                failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                throw new Exception("ALTERR_LICENSINGPROVIDER_001");
            }

            string signedMessage = signedLicenseKey.Substring(0, licenseKeyLen);
            // Everything after the signature is the Base64 payload. Convert.FromBase64String
            // throws FormatException if either part is not valid Base64, and that path leaves
            // failureReason at None.
            string clearText = signedLicenseKey.Substring(licenseKeyLen);

            // Convert Base64 strings to byte arrays.
            var signedRawData = Convert.FromBase64String(signedMessage);
            var clearRawData = Convert.FromBase64String(clearText);

            // The payload bytes are hashed with SHA-1 and checked against signedRawData, first
            // with the perpetual key and, if that fails, with the subscription key. The key that
            // verifies decides Type and therefore which deserializer runs.
            using (var cryptoServiceProvider = new RSACryptoServiceProvider())
            {
                cryptoServiceProvider.KeySize = 1024;
                using (var shaProvider = new SHA1CryptoServiceProvider())
                {
                    //Use the correct key.
                    cryptoServiceProvider.FromXmlString(perpetualLicensePublicKey);
                    if (!cryptoServiceProvider.VerifyData(clearRawData, shaProvider, signedRawData))
                    {
                        // The same provider instance is reloaded with the second key. Failing
                        // under both keys is the only way to reach ALTERR_LICENSINGPROVIDER_002.
                        cryptoServiceProvider.FromXmlString(subscriptionLicensePublicKey);
                        if (!cryptoServiceProvider.VerifyData(clearRawData, shaProvider, signedRawData))
                        {
                            failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                            throw new Exception("ALTERR_LICENSINGPROVIDER_002");
                        }

                        //This is now a subscription license, set it
                        licenseDetails.Type = LicenseType.Subscription;
                    }
                    else
                    {
                        //This is a perpetual license
                        licenseDetails.Type = LicenseType.Perpetual;
                    }
                }
            }

            //Deserialize it
            string clearRawString = Encoding.ASCII.GetString(clearRawData);

            // The payload is decoded as ASCII. A subscription payload is JSON, and a perpetual
            // payload is a pipe-separated record.
            if (licenseDetails.Type == LicenseType.Subscription)
            {
                // failureReason is passed by ref so the deserializer can set it before throwing,
                // and the caller then sees that value through the out parameter.
                DeSerializeSubscriptionLicenseKey(clearRawString, licenseDetails, ref failureReason);
            }
            else
            {
                DeSerializePerpetualLicenseKey(clearRawString, licenseDetails, ref failureReason);
            }

            // Reached only when neither deserializer threw; it copies the reason onto the details
            // object for callers that keep the LicenseDetails rather than the out value.
            licenseDetails.CannotUseLicenseKeyReason = failureReason;
        }

        /// <summary>
        /// Compares against the entry assembly's version, so the result depends on the process
        /// hosting this class rather than on this library's own version.
        /// </summary>
        public bool IsLicenseKeyValidForThisBuild(Version licenseVersion)
        {
            Version currentVersion = Assembly.GetEntryAssembly().GetName().Version;
            //current version = 7.1.4 -> 7.1.2 - license key is valid
            //current version = 7.1.4 -> 7.0.4 - license key is valid because major build matched
            //current version = 7.1.4 -> 6.1.4 - license key is invalid because of major version
            return (licenseVersion == currentVersion) || (currentVersion.Major == licenseVersion.Major);
        }

        private Version ParseLicenseVersion(string licenseVersion)
        {
            if (licenseVersion.Length == 1)
            {
                var assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
                if (licenseVersion.Equals(assemblyVersion.Major.ToString()))
                {
                    // Returning the running version means a single-digit key version that equals
                    // the current major always satisfies IsLicenseKeyValidForThisBuild.
                    return assemblyVersion;
                }

                // A single digit that differs from the running major still parses here. The
                // version check in DeSerializePerpetualLicenseKey then rejects it, unless the key
                // is Spla2 and has its version rewritten first.
                return new Version(licenseVersion + ".0.0.0");
            }

            if (licenseVersion.Length == 3)
            {
                return new Version(licenseVersion + ".0.0");
            }

            return new Version(licenseVersion);
        }

        /// <summary>
        ///     Deserialize Perpetual License key file contents to be displayed in console
        /// </summary>
        private void DeSerializePerpetualLicenseKey(string licenseString, LicenseDetails licenseDetails, ref CannotUseLicenseKeyReason failureReason)
        {
            //get properties from license key
            var props = licenseString.Split(new[] { "|" }, StringSplitOptions.None);

            // Fields are split on "|" with empty entries kept, so every field stays at a fixed
            // position. The record needs at least 12 fields (indexes 0 to 11), and each later
            // block reads further fields only when the record is long enough; otherwise the
            // defaults set in VerifyLicenseKey remain.
            if (props.Length < 12)
            {
                failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                throw new Exception("ALTERR_LICENSINGPROVIDER_003");
            }


            //first we get the UniqueLicenseKeyID from AMP     
            licenseDetails.LicenseId = props[0];

            // The first field serves as both LicenseId and LicenseKey.
            licenseDetails.LicenseKey = props[0];

            //properties[1] contains valid till
            //excel produces dates in the format yyyy-mm-dd
            //parse the date time here

            DateTime date;
            // The date must match yyyy-MM-dd exactly. A field that does not parse, including an
            // empty one, leaves ValidTill null instead of failing the key.
            if (
                DateTime.TryParseExact(props[1], "yyyy-MM-dd", new CultureInfo("en-US"),
                    DateTimeStyles.AssumeUniversal, out date))
            {
                licenseDetails.ValidTill = date;
            }

            // The same rule applies to the expiry date. A null ExpiryDate skips the expiry check
            // further down, so an empty or unparsable field means no expiry is enforced.
            if (
                DateTime.TryParseExact(props[2], "yyyy-MM-dd", new CultureInfo("en-US"),
                    DateTimeStyles.AssumeUniversal, out date))
            {
                licenseDetails.ExpiryDate = date;
            }

            //properties[3] contains the sponsored text which may be empty.
            licenseDetails.SponserText = props[3];

            //get the sponsored URL
            licenseDetails.SponserUrl = props[4];

            // Fields 3 to 5 are copied as they are and may be empty strings.
            licenseDetails.SponsorLogo = props[5];

            // Field 6 is the version. A value the parser cannot read throws here and ends
            // verification with failureReason still None.
            licenseDetails.Version = ParseLicenseVersion(props[6]);

            // Field 19 carries the SPLA mode: "1" or "2" sets Spla, "3" sets Spla2, and "2" also
            // sets OfflineMode. Any other value, or a record shorter than 20 fields, leaves all
            // three false.
            if (props.Length >= 20)
            {
                try
                {
                    // Backwards compatibility. Productkey V1
                    licenseDetails.Spla = (props[19] == "1") || (props[19] == "2");
                    licenseDetails.Spla2 = (props[19] == "3");
                    licenseDetails.OfflineMode = (props[19] == "2") && (licenseDetails.Spla);

                    // Stop SPLA V2 model licenses from working with every VMB Build.
                    if (licenseDetails.Spla2)
                    {
                        // An Spla2 key whose version has a different major number is given the
                        // running build's version. The version check below then passes for it,
                        // while other keys with a mismatched major are rejected.
                        if (!IsLicenseKeyValidForThisBuild(licenseDetails.Version))
                        {
                            Tracer.Info(string.Format("Key {0} has an invalid version {1} Since this is a SPLA License updating version", licenseDetails.LicenseId, licenseDetails.Version), this);
                            licenseDetails.Version = Assembly.GetEntryAssembly().GetName().Version;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error in the SPLA block is only traced. Verification continues with
                    // whatever flags were set before the error.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key (SPLA Mode Check): ", ex);
                }
            }

            // For every key except a rewritten Spla2 one, the version from field 6 must share the
            // running build's major number. For example, "6.1" is rejected under a 7.x build with
            // NotValidForThisVmbVersion.
            if (!IsLicenseKeyValidForThisBuild(licenseDetails.Version))
            {
                Tracer.Info(string.Format("Key {0} has an invalid version {1}", licenseDetails.LicenseId,
                        licenseDetails.Version), this);
                failureReason = CannotUseLicenseKeyReason.NotValidForThisVmbVersion;
                throw new Exception("ALTERR_LICENSINGPROVIDER_004");
            }

            // Backwards compatibility. Productkey V1
            int allowedGuests;
            int AllowedBackInTimeRestores;
            // TryParse yields 0 for empty or non-numeric text, and the checks below turn 0 or a
            // negative value into int.MaxValue, the same value the defaults use. For example, ""
            // or "-1" becomes int.MaxValue, while "5" stays 5.
            int.TryParse(props[8], out allowedGuests);
            int.TryParse(props[9], out AllowedBackInTimeRestores);

            if (allowedGuests <= 0)
            {
                allowedGuests = int.MaxValue;
            }

            if (AllowedBackInTimeRestores <= 0)
            {
                AllowedBackInTimeRestores = int.MaxValue;
            }

            licenseDetails.AllowedGuests = allowedGuests;
            licenseDetails.AllowedBackInTimeRestore = AllowedBackInTimeRestores;
            // A flag is on unless its field is exactly "0", so "1", an empty string or any other
            // text all switch the feature on.
            licenseDetails.AllowRestoreAs = !(props[10] == "0");
            licenseDetails.AllowRestoreImport = !(props[11] == "0");

            // Records with 14 or more fields add file-level restore and cluster support, at
            // indexes 12 and 13.
            if (props.Length >= 14)
            {
                licenseDetails.AllowFileLevelRestore = !(props[12] == "0");
                licenseDetails.AllowClusterSupport = !(props[13] == "0");
            }

            // Index 14 is the activation count. If parsing fails, TryParse gives 0, which is also
            // the default from VerifyLicenseKey.
            if (props.Length >= 15)
            {
                //props[14] contains activations allowed
                try
                {
                    //activation allowed is zero if not defined
                    int activationAllowed;
                    int.TryParse(props[14], out activationAllowed);
                    licenseDetails.ActivationsAllowed = activationAllowed;
                    
                    //From V7, the activations allowed represent the number of Hyper-V and/or VMware ESXi hosts that can use this license.
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key: ", ex);
                }
            }

            // Indexes 15 to 18 need a record of at least 19 fields. Shorter records keep the
            // enabled defaults for encryption, Exchange restore, offsite copies and the central
            // console.
            if (props.Length >= 19)
            {
                try
                {
                    licenseDetails.AllowEncryption = !(props[15] == "0");
                    licenseDetails.AllowExchangeRestore = !(props[16] == "0");
                    licenseDetails.AllowOffsiteCopies = !(props[17] == "0");
                    licenseDetails.AllowCentralManagementConsole = !(props[18] == "0");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key: ", ex);
                }
            }

            // Deduplication and instant boot, at indexes 20 and 21, need at least 22 fields.
            if (props.Length >= 22)
            {
                try
                {
                    licenseDetails.AllowDeduplication = !(props[20] == "0");
                    licenseDetails.AllowInstantBoot = !(props[21] == "0");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key (Dedup and InstantBoot): ", ex);
                }
            }
           
            // Index 22 controls the cloud management console, which the defaults leave off, so a
            // record shorter than 23 fields never enables it. Cloud backup later copies the same
            // value.
            if (props.Length >= 23)
            {
                try
                {
                    licenseDetails.AllowCloudManagementConsole = !(props[22] == "0");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key (Control Panel): ", ex);
                }
            }

            // Indexes 23 and 24 set CDP and GFS. When these fields are absent, VerifyLicenseKey
            // has not set the two flags either, so they keep the LicenseDetails object's own
            // values unless the SPLA or edition rules below turn them on.
            if (props.Length >= 24)
            {
                try
                {
                    licenseDetails.AllowCdp = !(props[23] == "0");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key (Allow CDP): ", ex);
                }
            }

            if (props.Length >= 25)
            {
                try
                {
                    licenseDetails.AllowGfs = !(props[24] == "0");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Ignoring error which occurred when verifying License Key (Allow GFS): ", ex);
                }
            }

            // No property for allowing cloud backup (no separation from cloud management console)
            licenseDetails.AllowCloudBackup = licenseDetails.AllowCloudManagementConsole;

            //Check license expiry date.
            //Customer will have problems reinstalling a product after expiry date.
            if (licenseDetails.ExpiryDate != null)
            {
                // Compared with DateTime.Today. An expired key throws here before Verified is set,
                // so the partly filled details the caller can still see show Verified as false.
                if (licenseDetails.ExpiryDate < DateTime.Today)
                {
                    failureReason = CannotUseLicenseKeyReason.LicenseExpired;
                    throw new Exception("ALTERR_LICENSINGPROVIDER_005");
                }
            }

            //unlike newer editions, an Perpetual License key does not store details about a trial license
            //so set trial license to null
            licenseDetails.TrialStartDate = null;
            licenseDetails.HciTrialEndDate = null;
            // Verified becomes true only after every rejection check above has passed. The SPLA
            // and edition adjustments that follow contain no further rejections.
            licenseDetails.Verified = true;

            // SPLA keys of either model get GFS and CDP whatever their fields say, and this
            // happens before the edition is chosen.
            if (licenseDetails.Spla || licenseDetails.Spla2)
            {
                licenseDetails.AllowGfs = true;
                licenseDetails.AllowCdp = true;
            }
            
            // An edition is recognised only when every limit and flag matches exactly. A key that
            // differs in one value falls through to Unknown; for example, Standard flags with 6
            // guests instead of 5. Free requires exactly 2 guests and 28 back-in-time restores,
            // with all features off.
            if (licenseDetails.AllowedGuests             == 2                   &&
                licenseDetails.AllowedBackInTimeRestore  == 28                  &&
                licenseDetails.AllowRestoreAs            == false               &&
                licenseDetails.AllowRestoreImport        == false               &&
                licenseDetails.AllowFileLevelRestore     == false               &&
                licenseDetails.AllowClusterSupport       == false               &&
                licenseDetails.AllowEncryption           == false               &&
                licenseDetails.AllowExchangeRestore      == false               &&
                licenseDetails.AllowOffsiteCopies        == false               &&
                licenseDetails.AllowCentralManagementConsole == false               &&
                licenseDetails.AllowDeduplication        == false               &&
                licenseDetails.AllowInstantBoot          == false               &&
                licenseDetails.AllowCloudManagementConsole   == false               &&
                licenseDetails.AllowCloudBackup              == false)
            {
                licenseDetails.Edition = LicenseKeyEdition.Free;
            }
            else if (licenseDetails.AllowedGuests             == 5            &&
                licenseDetails.AllowedBackInTimeRestore  == int.MaxValue &&
                licenseDetails.AllowRestoreAs            == true         &&
                licenseDetails.AllowRestoreImport        == true         &&
                licenseDetails.AllowFileLevelRestore     == true         &&
                licenseDetails.AllowClusterSupport       == false        &&
                licenseDetails.AllowEncryption           == false        &&
                licenseDetails.AllowExchangeRestore      == false        &&
                licenseDetails.AllowOffsiteCopies        == true         &&
                licenseDetails.AllowCentralManagementConsole == true         &&
                licenseDetails.AllowDeduplication        == false        &&
                licenseDetails.AllowInstantBoot          == false        &&
                licenseDetails.AllowCloudManagementConsole   == false        &&
                licenseDetails.AllowCloudBackup              == false)
            {
                // Standard allows 5 guests and unlimited restores. It has restore-as, import,
                // file-level restore, offsite copies and the central console on, and cluster,
                // encryption, Exchange, dedup, instant boot and both cloud flags off.
                licenseDetails.Edition = LicenseKeyEdition.StandardEdition;
            }
            else if (licenseDetails.AllowedGuests       == int.MaxValue     &&
                licenseDetails.AllowedBackInTimeRestore == int.MaxValue &&
                licenseDetails.AllowRestoreAs            == true         &&
                licenseDetails.AllowRestoreImport        == true         &&
                licenseDetails.AllowFileLevelRestore     == true         &&
                licenseDetails.AllowClusterSupport       == true        &&
                licenseDetails.AllowEncryption           == true        &&
                licenseDetails.AllowExchangeRestore      == true        &&
                licenseDetails.AllowOffsiteCopies        == true        &&
                licenseDetails.AllowCentralManagementConsole == true        &&
                licenseDetails.AllowDeduplication        == true        &&
                licenseDetails.AllowInstantBoot          == true        &&
                licenseDetails.AllowCloudManagementConsole   == false       &&
                licenseDetails.AllowCloudBackup              == false)
            {
                // Professional differs from Cloud only in the two cloud flags and adds GFS; Cloud
                // adds both CDP and GFS.
                licenseDetails.Edition = LicenseKeyEdition.Professional;
                licenseDetails.AllowGfs = true;
            }
            else if (licenseDetails.AllowedGuests       == int.MaxValue     &&
                licenseDetails.AllowedBackInTimeRestore == int.MaxValue &&
                licenseDetails.AllowRestoreAs            == true         &&
                licenseDetails.AllowRestoreImport        == true         &&
                licenseDetails.AllowFileLevelRestore     == true         &&
                licenseDetails.AllowClusterSupport       == true        &&
                licenseDetails.AllowEncryption           == true        &&
                licenseDetails.AllowExchangeRestore      == true        &&
                licenseDetails.AllowOffsiteCopies        == true        &&
                licenseDetails.AllowCentralManagementConsole == true        &&
                licenseDetails.AllowDeduplication        == true        &&
                licenseDetails.AllowInstantBoot          == true        &&
                licenseDetails.AllowCloudManagementConsole   == true       &&
                licenseDetails.AllowCloudBackup              == true)
            {
                licenseDetails.Edition = LicenseKeyEdition.CloudEdition;
                licenseDetails.AllowCdp = true;
                licenseDetails.AllowGfs = true;
            }
            else
            {
                //don't worry just set it as unknown edition
                licenseDetails.Edition = LicenseKeyEdition.Unknown;
            }
        }

        /// <summary>
        ///     Deserialize Subscription License files contents to be displayed in console
        /// </summary>
        private void DeSerializeSubscriptionLicenseKey(string licenseString, LicenseDetails licenseDetails, ref CannotUseLicenseKeyReason failureReason)
        {
            RefreshKeyResponse refreshKeyResponse = JsonConvert.DeserializeObject<RefreshKeyResponse>(licenseString);

            // The refresh key is bound to one agent: its AgentId must equal this machine's agent
            // id, ignoring case, or the key is rejected as invalid.
            if (!refreshKeyResponse.AgentId.Equals(windowsConnectionProvider.GetAgentId(), StringComparison.InvariantCultureIgnoreCase))
            {
                failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                throw new Exception("ALTERR_LICENSINGPROVIDER_007");
            }

            // Json.NET returns dates written without an offset with Kind Unspecified. They are
            // marked UTC so that later comparisons and the round-trip format in the trace treat
            // them as UTC.
            if (refreshKeyResponse.ExpiryDate.Kind == DateTimeKind.Unspecified)
            {
                refreshKeyResponse.ExpiryDate = DateTime.SpecifyKind(refreshKeyResponse.ExpiryDate, DateTimeKind.Utc);
            }

            licenseDetails.LicenseId = refreshKeyResponse.LicenseKey;

            licenseDetails.LicenseKey = refreshKeyResponse.LicenseKey;

            // The refresh key's expiry is stored both as RefreshKeyExpiryDate and as the
            // provisional ExpiryDate; ValidateSubscriptionLicense later replaces ExpiryDate with
            // the subscription's own expiry.
            licenseDetails.RefreshKeyExpiryDate = refreshKeyResponse.ExpiryDate;

            licenseDetails.ExpiryDate = refreshKeyResponse.ExpiryDate;
            
            // Map throws ArgumentOutOfRangeException for a status it does not list, which ends
            // verification with failureReason still None.
            licenseDetails.SubscriptionStatus = Map(refreshKeyResponse.SubscriptionStatus);
            // Deactivated comes from the portal status and overwrites the deactivated argument
            // passed to VerifyLicenseKey.
            licenseDetails.Deactivated = refreshKeyResponse.SubscriptionStatus == Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Disabled;
            // Seat counts come straight from the response: total seats become the limit, and seats
            // in use become the assigned VM count.
            licenseDetails.SubscriptionLimit = refreshKeyResponse.TotalLicenseSeats;
            licenseDetails.SubscriptionAssignedVms = refreshKeyResponse.SeatsBeingUsed;

            licenseDetails.TrialStartDate = null;
            licenseDetails.Verified = true;
            // Subscription keys carry no build version, so the running build's version is used and
            // no version check applies.
            licenseDetails.Version = Assembly.GetEntryAssembly().GetName().Version;

            // Each edition sets most feature flags explicitly instead of relying on the defaults.
            // Enterprise maps to StandardEdition, EnterprisePlus to Professional and Cloud to
            // CloudEdition, using the same flag sets that identify those editions in perpetual
            // keys. Any other value throws ArgumentOutOfRangeException without setting
            // failureReason.
            switch (refreshKeyResponse.Edition)
            {
                case RentevanEditions.Enterprise:
                    licenseDetails.Edition = LicenseKeyEdition.StandardEdition;
                    licenseDetails.AllowedGuests = 5;
                    licenseDetails.AllowedBackInTimeRestore = int.MaxValue;
                    licenseDetails.AllowRestoreAs = true;
                    licenseDetails.AllowRestoreImport = true;
                    licenseDetails.AllowFileLevelRestore = true;
                    licenseDetails.AllowClusterSupport = false;
                    licenseDetails.AllowEncryption = false;
                    licenseDetails.AllowExchangeRestore = false;
                    licenseDetails.AllowOffsiteCopies = true;
                    licenseDetails.AllowCentralManagementConsole = true;
                    licenseDetails.AllowDeduplication = false;
                    licenseDetails.AllowInstantBoot = false;
                    licenseDetails.AllowCloudManagementConsole = false;
                    licenseDetails.AllowCloudBackup = false;
                    break;
                case RentevanEditions.EnterprisePlus:
                    licenseDetails.Edition = LicenseKeyEdition.Professional;
                    licenseDetails.AllowGfs = true;
                    licenseDetails.AllowedGuests = int.MaxValue;
                    licenseDetails.AllowedBackInTimeRestore = int.MaxValue;
                    licenseDetails.AllowRestoreAs = true;
                    licenseDetails.AllowRestoreImport = true;
                    licenseDetails.AllowFileLevelRestore = true;
                    licenseDetails.AllowClusterSupport = true;
                    licenseDetails.AllowEncryption = true;
                    licenseDetails.AllowExchangeRestore = true;
                    licenseDetails.AllowOffsiteCopies = true;
                    licenseDetails.AllowCentralManagementConsole = true;
                    licenseDetails.AllowDeduplication = true;
                    licenseDetails.AllowInstantBoot = true;
                    licenseDetails.AllowCloudManagementConsole = false;
                    licenseDetails.AllowCloudBackup = false;
                    break;
                case RentevanEditions.Cloud:
                    licenseDetails.Edition = LicenseKeyEdition.CloudEdition;
                    licenseDetails.AllowCdp = true;
                    licenseDetails.AllowGfs = true;
                    licenseDetails.AllowedGuests = int.MaxValue;
                    licenseDetails.AllowedBackInTimeRestore = int.MaxValue;
                    licenseDetails.AllowRestoreAs = true;
                    licenseDetails.AllowRestoreImport = true;
                    licenseDetails.AllowFileLevelRestore = true;
                    licenseDetails.AllowClusterSupport = true;
                    licenseDetails.AllowEncryption = true;
                    licenseDetails.AllowExchangeRestore = true;
                    licenseDetails.AllowOffsiteCopies = true;
                    licenseDetails.AllowCentralManagementConsole = true;
                    licenseDetails.AllowDeduplication = true;
                    licenseDetails.AllowInstantBoot = true;
                    licenseDetails.AllowCloudManagementConsole = true;
                    licenseDetails.AllowCloudBackup = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Writes the whole decoded payload to the trace, together with the expiry in
            // round-trip format. The .Value access relies on RefreshKeyExpiryDate having been
            // assigned above.
            Tracer.Info("Subscription License Key '" + licenseString + "' has a refresh key expiry date of " + licenseDetails.RefreshKeyExpiryDate.Value.ToString("o") + " and subscription status " + licenseDetails.SubscriptionStatus.ToString(), this);
        }

        public void GenerateTrialKey(out LicenseDetails licenseDetails)
        {
            // minimumTrialPeriod was fixed at 30 days after the day this instance was created, so
            // CheckMinimumTrialPeriod receives the minimum itself and returns it unchanged.
            GenerateTrialKey(minimumTrialPeriod, out licenseDetails);
        }

        /// <summary>
        /// The requested date is raised to at least the minimum trial date. The key is "TRIAL_"
        /// plus a new GUID, 42 characters, and it is not signed. VerifyLicenseKey would reject it
        /// at its length check, so the key lives only in the returned details.
        /// </summary>
        public void GenerateTrialKey(DateTime expiryDate, out LicenseDetails licenseDetails)
        {
            //check if the given expiry date is less than minimum Trial period
            DateTime resultantExpiryDate = CheckMinimumTrialPeriod(expiryDate);
            
            string tempKey = "TRIAL_" + Guid.NewGuid();
            
            // Every feature is on, Type is Perpetual and one activation is allowed. Verified is
            // set to true directly, without any signature check.
            licenseDetails = new LicenseDetails
            {
                Verified = true,
                TrialStartDate = DateTime.Today,
                Edition = LicenseKeyEdition.Trial,
                SignedLicenseKey = tempKey,
                LicenseKey = tempKey,
                SponserText = "",
                SponserUrl = "",
                SponsorLogo = "",
                Type = LicenseType.Perpetual,
                ValidTill = resultantExpiryDate,
                ExpiryDate = resultantExpiryDate,
                Version = Assembly.GetEntryAssembly().GetName().Version,
                /*
                * Allow 1 plugged in host, Activation limit was used for version prior to V7 to limit to how many
                * VMB servers that can use a license
                * 
                * From V7, we changed the activation limit to restrict to how many hosts that can use a license
                */
                ActivationsAllowed = 1,
                AllowedGuests = int.MaxValue,
                AllowedBackInTimeRestore = int.MaxValue,
                AllowRestoreAs = true,
                AllowRestoreImport = true,
                AllowFileLevelRestore = true,
                AllowClusterSupport = true,
                AllowEncryption = true,
                AllowExchangeRestore = true,
                AllowOffsiteCopies = true,
                AllowCentralManagementConsole = true,
                AllowDeduplication = true,
                AllowInstantBoot = true,
                AllowCloudManagementConsole = true,
                AllowCloudBackup = true,
                AllowCdp = true,
                AllowGfs = true,
            };
        }

        /// <summary>
        ///     Safely activates a license key using the input details by calling a method asynchronously
        /// </summary>
        /// <param name="actionType">The type of product poll action to make (New, Upgrade, Existing etc)</param>
        /// <param name="trackingCode">The tracking code used to generate the license key</param>
        /// <param name="hostType">The type of host this is activated for</param>
        /// <param name="productVersion">The product version (e.g. VMBAPS)</param>
        /// <param name="licenseKey">The license key to activate</param>
        /// <param name="installId">The install Id</param>
        /// <param name="hostInstallId">The host install id</param>
        /// <returns>True if activation is successful</returns>
        public bool SafeActivateLicenseKeyAsync(ProductPollingActionType actionType, string trackingCode, int hostType, string productVersion, string licenseKey, string installId, string hostInstallId)
        {
            // Returns true as soon as the work is queued, not when activation succeeds; the
            // outcome and any errors of the request are only traced inside ActivateLicenseKey.
            // False means that queuing itself threw.
            try
            {
                // Host types outside 1 to 4 are sent as 4; for example, 0 or 7 becomes 4, so the
                // service always receives a value in that range.
                if (hostType < 1 || hostType > 4)
                {
                    hostType = 4;
                }

                //create the delegate and call the function asynchronously.
                var activate = new ActivateLicenseKeyDelegate(ActivateLicenseKey);
                // BeginInvoke runs ActivateLicenseKey on a thread-pool thread. The delegate is
                // passed as the state object, and the callback ignores it.
                activate.BeginInvoke(actionType, trackingCode, hostType, productVersion, licenseKey, installId, hostInstallId, ActivateLicenseKeyCallback, activate);
                return true;
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to activate License Key", exception);
                return false;
            }
        }

        //here we do nothing in the callback.
        private void ActivateLicenseKeyCallback(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Reports a CBT check in the background, as SafeActivateLicenseKeyAsync activates a key.
        /// </summary>
        public bool SafeCbtCallHomeAsync(Lannoto.Contracts.Data.CBT.CbtProductDetailsCallHomeInfo productDetailsCallHome, Lannoto.Contracts.Data.CBT.CbtJobDetailsCallHomeInfo jobDetailsCallHome)
        {
            // Reuses the empty ActivateLicenseKeyCallback. True only means the call was queued,
            // and false means queuing threw.
            try
            {
                var callHome = new CbtCallHomeDelegate(CbtCallHome);
                callHome.BeginInvoke(productDetailsCallHome, jobDetailsCallHome, ActivateLicenseKeyCallback, callHome);
                return true;
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to send CBT call home", exception);
                return false;
            }
        }

        /// <summary>
        /// The maker's call-home service for CBT reports is not in the first commit: the report is
        /// traced and goes nowhere.
        /// </summary>
        private void CbtCallHome(Lannoto.Contracts.Data.CBT.CbtProductDetailsCallHomeInfo productDetailsCallHome, Lannoto.Contracts.Data.CBT.CbtJobDetailsCallHomeInfo jobDetailsCallHome)
        {
            // The two report objects are serialised together as one anonymous JSON object, with
            // properties named productDetailsCallHome and jobDetailsCallHome.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "CBT call home: " + JsonConvert.SerializeObject(new { productDetailsCallHome, jobDetailsCallHome }));
        }

        /// <summary>
        /// Runs on the background thread started by SafeActivateLicenseKeyAsync. Every failure is
        /// caught and traced here, so nothing reaches the original caller.
        /// </summary>
        private void ActivateLicenseKey(ProductPollingActionType actionType, string trackingCode, int hostType, string productVersion, string licenseKey, string installId, string hostInstallId)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Activating License Key: " + licenseKey);

            try
            {
                // The activation endpoint and its API key are fixed here, and the testing flag
                // does not change them.
                var request =
                    WebRequest.Create("https://activation.example/index.php/api/Information/ActivateLicense");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                Stream newStream = request.GetRequestStream();
                request.Headers.Add("X-API-KEY", "<ACTIVATION_API_KEY>");
                var temp = "";

                // The form body is built in a fixed field order. The action type is sent as its
                // numeric enum value, and Active is always 1.
                temp += "ProductPollingActionTypeId=" + ((int)actionType).ToString();
                temp += "&TrackingCode=" + trackingCode;
                temp += "&HostTypeId=" + hostType.ToString();
                temp += "&ProdVersion=" + productVersion;
                temp += "&UniqueLicenseKeyID=" + licenseKey;
                temp += "&InstallID=" + installId;
                temp += "&HostID=" + hostInstallId;
                temp += "&Active=1";

                // Encoded as ASCII, so any non-ASCII character in a value is sent as '?'.
                var data = Encoding.ASCII.GetBytes(temp);

                newStream.Write(data, 0, data.Length);
                newStream.Close();

                // Reading the response completes the exchange. Its text is only traced, so the
                // activation result is never returned to anyone.
                var response = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd();
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Activating License Key: result " + response);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Activating License Key:", ex);
            }
        }

        /// <summary>
        ///     Checks for update
        /// </summary>
        /// <param name="information"></param>
        public List<CheckForUpdateDetails> CheckForUpdate(CheckForUpdateRequestBrief information, IEnumerable<string> addedHostOsTypes)
        {
            // The customer entity is traced first, so the log shows the attempt even when the
            // request later fails.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for Update CE: {0}", information.CustomerEntity));

            // This list is returned on every path. It stays empty unless the service returns at
            // least one entry, and an error anywhere below returns it as filled so far.
            var newDetails = new List<CheckForUpdateDetails>();

            try
            {
                var request =
                    WebRequest.Create(checkForUpdatesUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("X-API-KEY", apApiKey);

                try
                {
                    // X-H carries EnvironmentInfo.Version, and X-HAttached carries the distinct
                    // attached host OS types joined with "|"; for example, A, B, A becomes "A|B".
                    // The second header is left out for a null or empty list, and any failure
                    // while adding these headers is swallowed so the update check still goes out.
                    request.Headers.Add("X-H", EnvironmentInfo.Version.ToString());
                    if ((addedHostOsTypes != null) && (addedHostOsTypes.Any()))
                    {
                        request.Headers.Add("X-HAttached", string.Join("|", addedHostOsTypes.Distinct()));
                    }
                }
                catch (Exception)
                {
                       
                }
                
                Stream newStream = request.GetRequestStream();
                // CheckForUpdateMapper turns the brief into the portal's request type, which is
                // then serialised with Json.NET and encoded as ASCII.
                var checkForUpdatesRequest = CheckForUpdateMapper.ToCheckForUpdateRequest(information);
                var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(checkForUpdatesRequest));

                newStream.Write(data, 0, data.Length);
                newStream.Close();

                var response = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd();

                // A blank response is not treated as an error: it returns an empty list without
                // the "failed" trace.
                if (String.IsNullOrWhiteSpace(response))
                {
                    return newDetails;
                }

                var checkForUpdates = JsonConvert.DeserializeObject<List<CheckForUpdateResponse>>(response);

                // A null or empty JSON array is traced as a failed call but still returns the
                // empty list.
                if (checkForUpdates != null && checkForUpdates.Any())
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Check for Update Results:");

                    foreach (var checkForUpdateResponse in checkForUpdates)
                    {
                        // Four fields are carried over into each CheckForUpdateDetails, in the
                        // order the service returned the entries.
                        newDetails.Add(new CheckForUpdateDetails
                        {
                            LatestProductVersion = checkForUpdateResponse.LatestProductVersion,
                            Description = checkForUpdateResponse.Description,
                            DownloadURL = checkForUpdateResponse.DownloadURL,
                            Notify = checkForUpdateResponse.Notify
                        });

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            string.Format("LatestVersion: {0}, DL: {1}, N:{2}",
                                checkForUpdateResponse.LatestProductVersion,
                                checkForUpdateResponse.DownloadURL,
                                checkForUpdateResponse.Notify));
                    }
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Check for Update call failed");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Checking for Update:", ex);
            }

            return newDetails;
        }

        /// <summary>
        /// Unlike the other call-home methods, this one traces and then rethrows failures, so the
        /// caller must handle network and parse errors. A successful reply returns the service's
        /// IsBlacklisted flag.
        /// </summary>
        public bool IsSplaLicenseDeactivatedCallHome(string licenseKey)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SPLA call home");

            try
            {
                // The endpoint and credentials are fixed here, and the testing flag does not
                // change them.
                var request = WebRequest.Create("http://callhome.example/SpService/Reporter.asmx/GetSInfo");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                Stream newStream = request.GetRequestStream();
                request.Headers.Add("X-API-KEY", "<SPLA_API_KEY>");
                var postData = "";

                postData += "&AuthToken=<SPLA_AUTH_TOKEN>";
                postData += "&LicenseKey=" + licenseKey;
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SPLA License Deactivation call home parameters: &LicenseKey=" + licenseKey);

                var data = Encoding.ASCII.GetBytes(postData);

                newStream.Write(data, 0, data.Length);
                newStream.Close();
                
                var response = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd();

                // The reply body is parsed as JSON into SplaDeactivationResponse.
                var respObs = JsonConvert.DeserializeObject<SplaDeactivationResponse>(response);

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SPLA Deactivation Call Home Result: " + respObs);

                return respObs.IsBlacklisted;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error during SPLA call home:", ex);
                throw;
            }
        }

        /// <summary>
        /// Posts the license list as JSON to the SMA endpoint. There are three outcomes: the parsed
        /// result, null when the response has no stream, or an empty result object when anything
        /// throws. HTTP error statuses count as throws, because HttpWebRequest reports them as
        /// WebException.
        /// </summary>
        public SmaLicenseCheckResultApBrief SafeSmaExpiryCheck(List<SmaLicenseApBrief> licenses)
        {
            try
            {
                var serializer = new NewtonJsonSerializer();
                var json = serializer.Serialize(licenses, true);
                // MapRequest writes the body while building the request; the exchange completes
                // when GetResponse is called on the next line.
                var response = MapRequest(apApiKey, apSmaUrl, "POST", json);
                Stream responseStream = response.GetResponse().GetResponseStream();
                if (responseStream == null)
                {
                    return null;
                }

                using (var streamReader = new StreamReader(responseStream))
                {
                    var result = streamReader.ReadToEnd();
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, result);
                    return serializer.Deserialize<SmaLicenseCheckResultApBrief>(result);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to check SMA expiry ", ex);
            }

            return new SmaLicenseCheckResultApBrief();
        }

        /// <summary>
        /// Same flow as SafeSmaExpiryCheck, but a missing response stream and any exception both
        /// return an empty list, the same value as an empty reply.
        /// </summary>
        public List<BlacklistLicenseCheckBrief> BlackListLicensesCheck(List<BlacklistLicenseCheckBrief> licenses)
        {
            try
            {
                var serializer = new NewtonJsonSerializer();
                var json = serializer.Serialize(licenses, true);
                var response = MapRequest(apApiKey, blackListLicensesURl, "POST", json);
                Stream responseStream = response.GetResponse().GetResponseStream();
                if (responseStream == null)
                {
                    return new List<BlacklistLicenseCheckBrief>();
                }

                using (var streamReader = new StreamReader(responseStream))
                {
                    var result = streamReader.ReadToEnd();
                    // Parsing happens before tracing, so a parse failure goes to the catch without
                    // tracing the raw reply.
                    var returnResult = serializer.Deserialize<List<BlacklistLicenseCheckBrief>>(result);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, result);
                    return returnResult;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to check Black Listed Licenses ", ex);
            }
            return new List<BlacklistLicenseCheckBrief>();
        }

        /// <summary>
        /// Builds a HttpWebRequest with a text/json content type and a lowercase x-api-key header,
        /// and writes the content at once if there is any; the caller must call GetResponse to
        /// complete the exchange. Each extra parameter is appended as a path segment, so a base of
        /// "Api" with "a" and "b" gives "Api/a/b"; with no parameters the URL is unchanged.
        /// </summary>
        private HttpWebRequest MapRequest(string apiKey, string apiUrl, string method, string content = null, params string[] getParameters)
        {
            // Add Get Paratmeters
            apiUrl = getParameters.Aggregate(apiUrl, (current, parameter) => current + "/" + parameter);

            //prepare request object
            var request = (HttpWebRequest)HttpWebRequest.Create(apiUrl);

            request.ContentType = "text/json";
            request.Method = method;
            request.Headers.Add("x-api-key", apiKey);
            if (content != null)
            {
                // StreamWriter writes UTF-8, unlike the ASCII bodies of the other requests.
                // Disposing it also closes the request stream, so the content must be complete
                // before the using block ends.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(content);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            return request;
        }

        #region Helper Methods
        /// <summary>
        ///     This method checks if the given expiry date is less than the minimum trial period.
        ///     Also checks if the inputted expiry date is less than current date (no point for the user to trial an edition which
        ///     has expiry date less than current date)
        /// </summary>
        /// <param name="expiryDate"></param>
        /// <returns>
        ///     Provides a valid expiry date,
        /// </returns>
        private DateTime CheckMinimumTrialPeriod(DateTime expiryDate)
        {
            int daysDifference;

            try
            {
                var finalDate = expiryDate;

                // When the requested date is earlier than the minimum, it is moved forward by the
                // whole-day difference. For example, a date 10 days after this instance's
                // creation, against a minimum of 30, gives a difference of 20 and a result 30 days
                // out. Later dates are returned unchanged.
                if (minimumTrialPeriod > expiryDate)
                {
                    daysDifference = (minimumTrialPeriod - expiryDate).Days;
                    finalDate = expiryDate.AddDays(daysDifference);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"New expiry date set to {minimumTrialPeriod.ToShortDateString()}");
                }
                else
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Expiry date set to {expiryDate.ToShortDateString()}");
                }

                return finalDate;
            }
            catch (Exception ex)
            {
                // Any exception falls back to the minimum trial date, so the method always returns
                // a date.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Failed to check given minimum expiry date {expiryDate.ToShortDateString()}", ex);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Therefore set minimum expiry date to {minimumTrialPeriod.ToShortDateString()}");

                return minimumTrialPeriod;
            }
        }

        #endregion


        #region NEW_LICENSING
        public LicensingUrls GetLicensingUrls(List<LicenseDetails> licenseDetails, CustomerEntityType customerType)
        {
            // The agent id check runs outside the try, so this ArgumentException is thrown before
            // any request and without a trace.
            if (string.IsNullOrEmpty(windowsConnectionProvider.GetAgentId()))
            {
                throw new ArgumentException(
                    "Cannot get licensing urls because the agentId is null or empty");

            }

            try
            {
                Tracer.Info($"Getting License URls with Customer type: {customerType}", this);

                // Used only as a capacity hint; a null list gives capacity 0.
                var licenseCount = licenseDetails?.Count ?? 0;
                var licensingUrls = new LicensingUrls
                {
                    BuyLicenseUrl = null,
                    RenewLicenseUrl = new Dictionary<string, string>(licenseCount),
                    UpgradeLicenseUrl = new Dictionary<string, string>(licenseCount),
                    AddSeatsUrl = new Dictionary<string, string>(licenseCount),
                };

                try
                {
                    // The buy link is requested once for the whole call, with the agent id and the
                    // mapped customer type. A failure is traced and leaves BuyLicenseUrl null, and
                    // the per-license links are still fetched.
                    var buyNowResponse= IssueRequestAndGetResponse<CartFunction.GetBuyNowLinkRequest,
                        CartFunction.GetBuyNowLinkResponse>(
                        subscriptionLicensesBaseUrl + "api/Cart/BuyNow",
                        subscriptionLicensesApiKey, HttpMethodType.Post,
                        new CartFunction.GetBuyNowLinkRequest
                        {
                            AgentId = windowsConnectionProvider.GetAgentId(),
                            CustomerEntity = CheckForUpdateMapper.Map(customerType)
                        });

                    licensingUrls.BuyLicenseUrl = buyNowResponse.Url;
                }
                catch (Exception ex)
                {
                    Tracer.Info("Failed to get buy urls for agentId: " + windowsConnectionProvider.GetAgentId(), ex, this);
                }

                // With no licenses, the result can hold only the buy link, and the three
                // dictionaries stay empty.
                if ((licenseDetails == null) || (!licenseDetails.Any()))
                {
                    return licensingUrls;
                }


                // Each license is handled in its own parallel iteration, which starts three
                // requests through Task.Run and then blocks in Task.WaitAll. If any of the three
                // fails, WaitAll throws AggregateException, the catch below traces it, and none of
                // that license's links are stored; other licenses are not affected.
                Parallel.ForEach(licenseDetails, license =>
                {

                    try
                    {
                        var taskRenew = GetLicensingRenewUrlAsync(license);

                        // The upgrade and add-seat requests, like the renewal, send only the
                        // subscription license key; the buy link is the only one that carries the
                        // agent id.
                        var taskUpgrade = IssueRequestAndGetResponseAsync<CartFunction.GetUpgradeLinksRequest,
                            CartFunction.GetUpgradeLinksResponse>(
                            subscriptionLicensesBaseUrl + "api/Cart/Upgrade",
                            subscriptionLicensesApiKey, HttpMethodType.Post,
                            new CartFunction.GetUpgradeLinksRequest
                            {
                                SubscriptionLicenseKey = license.LicenseKey
                            });

                        var taskAddSeat = IssueRequestAndGetResponseAsync<CartFunction.GetAddVMsLinkRequest,
                            CartFunction.GetAddVMsLinkResponse>(
                            subscriptionLicensesBaseUrl + "api/Cart/AdditionalVMs",
                            subscriptionLicensesApiKey, HttpMethodType.Post,
                            new CartFunction.GetAddVMsLinkRequest
                            {
                                SubscriptionLicenseKey = license.LicenseKey
                            });

                        Task.WaitAll(taskRenew, taskUpgrade, taskAddSeat);

                        // locker to lock the dictionary so as to add the urls under the same location, 
                        // no overwriting to make sure that the license key is indeed correct
                        // 
                        // ################   NOTE   ################
                        // This part MIGHT be switched to a ConcurrentDictionary
                        // Which locks each key value on necessity.
                        // Currently the dicitonary is a plain Dictionary with a blocking Lock type of lock.
                        // Instead a ConcurrentDictionary holds a lighter weight lock, locking per key value as needed.
                        // For the current requirement the current lock suffices as it comprises less overhead for the thread creation
                        // And the parallel process is not expected to finish due to deadlock - not the case
                        
                        lock (licensingUrls)
                        {
                            // All writes from the parallel iterations go through this lock because
                            // Dictionary is not thread-safe. Add throws on a duplicate LicenseKey,
                            // so for a second license with the same key, the first Add that hits
                            // an existing key throws and skips that license's remaining adds.
                            // Renewal and add-seat URLs are stored even when the Url text is null
                            // or empty; upgrade URLs are stored only when non-empty.
                            if (taskRenew?.Result != null)
                            {
                                licensingUrls.RenewLicenseUrl.Add(license.LicenseKey, taskRenew.Result.Url);
                            }

                            if ((taskUpgrade?.Result != null) && (!String.IsNullOrEmpty(taskUpgrade.Result.Url)))
                            {
                                licensingUrls.UpgradeLicenseUrl.Add(license.LicenseKey, taskUpgrade.Result.Url);
                            }

                            if (taskAddSeat?.Result != null)
                            {
                                licensingUrls.AddSeatsUrl.Add(license.LicenseKey, taskAddSeat.Result.Url);
                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Info("Getting Lincense Urls in License Details " + license.LicenseId + " failed", ex,
                            this);
                    }

                    return;
                });

                return licensingUrls;
            }
            catch (Exception ex)
            {
                // Failures not caught inside the loop are traced here and rethrown.
                Tracer.Info("Get Licensing Urls overall failed", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Blocks on the async request, so a failed request surfaces from Wait as an
        /// AggregateException wrapping the original error.
        /// </summary>
        public string GetLicensingRenewUrl(LicenseDetails licenseDetails)
        {
            var taskRenew = GetLicensingRenewUrlAsync(licenseDetails);
            taskRenew.Wait();
            return taskRenew.Result.Url;
        }

        public Task<CartFunction.GetRenewalLinkResponse> GetLicensingRenewUrlAsync(LicenseDetails licenseDetails)
        {
            var request = new CartFunction.GetRenewalLinkRequest
            {
                SubscriptionLicenseKey = licenseDetails.LicenseKey
            };
            
            // Runs on a thread-pool task, and the request body carries only the subscription
            // license key.
            return IssueRequestAndGetResponseAsync<CartFunction.GetRenewalLinkRequest, CartFunction.GetRenewalLinkResponse>(subscriptionLicensesBaseUrl + "/api/Cart/Renewal", subscriptionLicensesApiKey,
                HttpMethodType.Post, request);
        }

        /// <summary>
        /// Returns the AutoRenew value from the portal's reply. Failures, including the
        /// WebException for an error status, are traced and rethrown.
        /// </summary>
        public bool ToggleAutoRenew(string subscriptionLicenseKey)
        {
            try
            {
                var toggleAutoRenewRequest = new ToggleAutoRenewRequest
                {
                    AgentId = windowsConnectionProvider.GetAgentId(),
                    IpAddress = null, //Not Needed as the Function App is able to get the IP address itself
                    SubscriptionLicenseKey = subscriptionLicenseKey
                };

                var response = IssueRequestAndGetResponse<ToggleAutoRenewRequest, ToggleAutoRenewResponse>(subscriptionLicensesBaseUrl + "/api/License/ToggleAutoRenew",
                    subscriptionLicensesApiKey, HttpMethodType.Post, toggleAutoRenewRequest);

                return response.AutoRenew;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Asks the portal to validate a subscription key for this agent, hypervisor and VM count,
        /// then checks the signed refresh key it returns with VerifyLicenseKey. The portal's answer
        /// therefore has to carry a valid signature under the subscription public key.
        /// failureReason is None on success; on failure it describes the cause while the exception
        /// propagates.
        /// </summary>
        public LicenseDetails ValidateSubscriptionLicense(ValidateLicenseDetails validateLicenseDetails, out CannotUseLicenseKeyReason failureReason)
        {
            // Thrown before failureReason is assigned, so on this path the reason stays unset.
            if (String.IsNullOrEmpty(windowsConnectionProvider.GetAgentId()))
            {
                throw new ArgumentException(
                    "Cannot validate subscription license key because the agentId was not provided");
            }

            failureReason = CannotUseLicenseKeyReason.None;

            try
            {
                // Map converts the hypervisor type and throws ArgumentOutOfRangeException for a
                // value it does not list, before any request is made.
                var request = new ValidateLicenseRequest
                {
                    SubscriptionLicenseKey = validateLicenseDetails.LicenseKey,
                    AgentId = windowsConnectionProvider.GetAgentId(),
                    HypervisorType = Map(validateLicenseDetails.HypervisorType),
                    VMsBackedUp = validateLicenseDetails.VMsBackedUp
                };

                // A 4xx or 5xx reply throws WebException here, and the catch below sorts it into a
                // failure reason.
                var response = IssueRequestAndGetResponse<ValidateLicenseRequest, ValidateLicenseResponse>(subscriptionLicensesBaseUrl + "/api/License/Validate", subscriptionLicensesApiKey,
                    HttpMethodType.Post, request);

                LicenseDetails resultLicenseDetails;
                // deactivated is passed as false because the subscription deserializer overwrites
                // Deactivated from the portal status anyway. Any exception thrown here keeps the
                // reason VerifyLicenseKey set.
                VerifyLicenseKey(response.SignedRefreshKey, false, null, out resultLicenseDetails, out failureReason);

                // A refresh key that verified under the perpetual public key is rejected, so a
                // perpetual key cannot come back through this path.
                if (resultLicenseDetails.Type != LicenseType.Subscription)
                {
                    failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                    throw new Exception("ALTERR_LICENSINGPROVIDER_008");
                }

                //Update the license details from the response
                resultLicenseDetails.LicenseId = resultLicenseDetails.LicenseKey;
                // Fields from the validate response overwrite those taken from the refresh key,
                // and the three dates are marked UTC whatever Kind they arrived with.
                resultLicenseDetails.SignedLicenseKey = response.SignedRefreshKey;
                resultLicenseDetails.AutoRenewOn = response.AutoRenew;
                resultLicenseDetails.ExpiryDate = DateTime.SpecifyKind(response.SubscriptionExpiryDate, DateTimeKind.Utc);
                // Oversubscribed VMs are added to the seats in use; for example, 10 seats used
                // plus 3 oversubscribed gives 13 assigned VMs.
                resultLicenseDetails.SubscriptionAssignedVms = resultLicenseDetails.SubscriptionAssignedVms + response.OversubscribedVMs;
                resultLicenseDetails.SubscriptionStartDate = DateTime.SpecifyKind(response.SubscriptionStartDate, DateTimeKind.Utc);
                // Map accepts only PerVM and throws ArgumentOutOfRangeException for any other
                // subscription type; the general catch traces that and rethrows.
                resultLicenseDetails.SubscriptionType = Map(response.SubscriptionType);
                resultLicenseDetails.ResetLicenseUsageAllowedAfter = DateTime.SpecifyKind(response.CanResetFromDate, DateTimeKind.Utc);
                resultLicenseDetails.ShowModal = response.ShowModal;
                resultLicenseDetails.OversubscribedVMs = response.OversubscribedVMs;
                resultLicenseDetails.CanAutoRenew = response.CanAutoRenew;

                return resultLicenseDetails;
            }
            catch (WebException webException)
            {
                //Deduce the failure reason from the web exception

                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    // With HttpWebRequest, a 4xx or 5xx status arrives as a WebException with
                    // status ProtocolError and the response attached, and this is where that
                    // status is read.
                    var response = webException.Response as HttpWebResponse;
                    // A protocol error without an HttpWebResponse leaves failureReason at None
                    // before the rethrow.
                    if (response != null)
                    {
                        switch (response.StatusCode)
                        {
                            // A 400 becomes LicenseDoesNotExistException with reason
                            // TheGivenKeyConfigurationIsInvalid. It is thrown from inside a catch
                            // block, so the general catch below does not trace it.
                            case HttpStatusCode.BadRequest:
                                //Since the account details will be correct due to no errors on VMB server-side, if badrequest
                                //is returned, it means that the LicenseKey does not exist
                                failureReason = CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid;
                                throw new LicenseDoesNotExistException(webException.Message);
                            default:
                                // Any other HTTP status is reported as
                                // SubscriptionPortalCommError, and so is a transport failure
                                // further down, before the original WebException is rethrown.
                                failureReason = CannotUseLicenseKeyReason.SubscriptionPortalCommError;
                                break;
                        }
                    }
                }
                else
                {
                    failureReason = CannotUseLicenseKeyReason.SubscriptionPortalCommError;
                }

                // WebExceptions are rethrown from here without passing through the general catch's
                // trace.
                throw;
            }
            catch (Exception ex)
            {
                // Traces the reason set so far. For ALTERR codes from VerifyLicenseKey or from the
                // Type check, this is the reason those paths set.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "ValidateSubscriptionLicense failed due to an exception. The indicated failure reason is " + failureReason.ToString(), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns CanResetFromDate as the portal sent it; unlike ValidateSubscriptionLicense, this
        /// method does not mark it UTC.
        /// </summary>
        public DateTime ResetSubscriptionLicenseUsage(string subscriptionLicenseKey)
        {
            try
            {
                var resetLicenseUsageRequest = new ResetLicenseUsageRequest
                {
                    SubscriptionLicenseKey = subscriptionLicenseKey
                };

                var response = IssueRequestAndGetResponse<ResetLicenseUsageRequest, ResetLicenseUsageResponse>(subscriptionLicensesBaseUrl + "/api/License/ResetUsage",
                    subscriptionLicensesApiKey, HttpMethodType.Post, resetLicenseUsageRequest);

                return response.CanResetFromDate;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Uses HttpMethodType.Get and returns the reply's IsBlacklisted flag; failures are traced
        /// and rethrown.
        /// </summary>
        public bool IsLicenseBlackListed(string subscriptionLicenseKey)
        {
            try
            {
                var licenseIsBlacklistedRequestRequest = new LicenseIsBlacklistedRequest
                {
                    SubscriptionLicenseKey = subscriptionLicenseKey
                };

                var response = IssueRequestAndGetResponse<LicenseIsBlacklistedRequest, LicenseIsBlacklistedResponse>(subscriptionLicensesBaseUrl + "/api/License/IsBlackListed",
                    subscriptionLicensesApiKey, HttpMethodType.Get, licenseIsBlacklistedRequestRequest);

                return response.IsBlacklisted;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// True when there is no MSP provider, when the provider is not initialised, or when the
        /// agent's MSP details have ManagedByVellaRel set. An initialised provider without that
        /// flag gives false.
        /// </summary>
        public bool RetrieveVellarelLinks()
        {
            // The cases when it is allowed to retrieve Vellarel links
            // W/o MSP: allow everytime
            // With MSP and is Vellarel or awaiting response: allow everytime
            return (mspProvider==null) || (!mspProvider.Initialised) || (mspProvider.Initialised && (mspProvider.AgentMspDetails.ManagedByVellaRel));
        }

        /// <summary>
        /// The checks run in order. A missing provider, an uninitialised provider or missing MSP
        /// details give Standard; then ManagedByVellaRel gives Unknown; any other agent with MSP
        /// details gives NonMSP.
        /// </summary>
        public CustomerEntityType GetCustomerEntityType()
        {
            if ((mspProvider == null) || (!mspProvider.Initialised) || (mspProvider.AgentMspDetails == null))
            {
                return CustomerEntityType.Standard;
            }

            if (mspProvider.AgentMspDetails.ManagedByVellaRel)
            {
                return CustomerEntityType.Unknown;
            }

            return CustomerEntityType.NonMSP;
        }

        #endregion

        #region HELPER METHODS NEW LICENSING COMMS

        /// <summary>
        /// One-to-one translation from the contracts' HypervisorType to the portal's; any value not
        /// listed throws ArgumentOutOfRangeException.
        /// </summary>
        private static Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType Map(Lannoto.Contracts.Data.Licensing.HypervisorType hypervisorType)
        {
            switch (hypervisorType)
            {
                case Contracts.Data.Licensing.HypervisorType.HyperV:
                    return Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType.HyperV;
                case Contracts.Data.Licensing.HypervisorType.VMware:
                    return Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType.VMware;
                case Contracts.Data.Licensing.HypervisorType.Xen:
                    return Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType.Xen;
                case Contracts.Data.Licensing.HypervisorType.Unknown:
                    return Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType.Unknown;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only PerVM has a counterpart; every other portal subscription type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static EndUserSubscriptionType Map(EnduserSubscriptionType endUserSubscriptionType)
        {
            switch (endUserSubscriptionType)
            {
                case EnduserSubscriptionType.PerVM:
                    return Vmb.SharedContracts.Data.Licensing.EndUserSubscriptionType.PerVM;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Translates the portal's five listed statuses and throws for any other value. It never
        /// produces the shared enum's Unknown, which VerifyLicenseKey uses as the default.
        /// </summary>
        private static Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus Map(Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus subscriptionStatus)
        {
            switch (subscriptionStatus)
            {
                case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Active:
                    return Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.Active;
                case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.OverSubscribed:
                    return Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.OverSubscribed;
                case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Expired:
                    return Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.Expired;
                case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.TemporarilyAccessible:
                    return Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.TemporarilyAccessible;
                case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Disabled:
                    return Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.Disabled;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Synchronous JSON-over-HTTP helper used by the subscription calls. It accepts only GET
        /// and POST, adds the API key header only when the key is non-empty, sends the request
        /// object serialised by Json.NET as ASCII, and deserialises the reply into U.
        /// </summary>
        private static U IssueRequestAndGetResponse<T, U>(string url, string apiKey, HttpMethodType httpMethodType, T requestObject)
        {
            var request = WebRequest.Create(url);
            switch (httpMethodType)
            {
                case HttpMethodType.Get:
                    request.Method = "GET";
                    break;
                case HttpMethodType.Post:
                    request.Method = "POST";
                    break;
                case HttpMethodType.Put:
                    throw new ArgumentOutOfRangeException();
                case HttpMethodType.Delete:
                    throw new ArgumentOutOfRangeException();
                default:
                    throw new ArgumentOutOfRangeException();
            }

            request.ContentType = "application/json";
            if (!string.IsNullOrEmpty(apiKey))
            {
                request.Headers.Add("X-API-KEY", apiKey);
            }

            U result;

            using (Stream newStream = request.GetRequestStream())
            {
                var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(requestObject));
                newStream.Write(data, 0, data.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // HttpWebRequest already throws WebException for error statuses, so this check
                // catches the remaining non-200 codes, such as 201 or 204, as a RequestException
                // carrying the status.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new RequestException(string.Empty) { ResponseCode = response.StatusCode };
                }

                using (var responseStream = response.GetResponseStream())
                using (var streamReader = new StreamReader(responseStream))
                {
                    var responseText = streamReader.ReadToEnd();
                    result = JsonConvert.DeserializeObject<U>(responseText);
                }
            }

            return result;
        }

        /// <summary>
        /// Same steps as IssueRequestAndGetResponse, but wrapped in Task.Run. Argument errors such
        /// as an unsupported method therefore show up as a faulted task rather than being thrown at
        /// the call, and GetLicensingUrls can run several requests at once.
        /// </summary>
        private static Task<U> IssueRequestAndGetResponseAsync<T, U>(string url, string apiKey, HttpMethodType httpMethodType, T requestObject)
        {
            return Task.Run(() =>
            {
                var request = WebRequest.Create(url);
                U result;

                switch (httpMethodType)
                {
                    case HttpMethodType.Get:
                        request.Method = "GET";
                        break;
                    case HttpMethodType.Post:
                        request.Method = "POST";
                        break;
                    case HttpMethodType.Put:
                        throw new ArgumentOutOfRangeException();
                    case HttpMethodType.Delete:
                        throw new ArgumentOutOfRangeException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                request.ContentType = "application/json";
                if (!string.IsNullOrEmpty(apiKey))
                {
                    request.Headers.Add("X-API-KEY", apiKey);
                }

                using (Stream newStream = request.GetRequestStream())
                {
                    var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(requestObject));
                    newStream.Write(data, 0, data.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new RequestException(string.Empty) { ResponseCode = response.StatusCode };
                    }

                    using (Stream responseStream = response.GetResponseStream())
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            var responseText = streamReader.ReadToEnd();
                            result = JsonConvert.DeserializeObject<U>(responseText);
                        }
                }

                return result;
            });
        }

        /// <summary>
        /// Private exception for replies other than 200 that did not raise WebException; its
        /// message is empty and the status is kept in ResponseCode. Its type is private, so code
        /// outside this class can catch it only as a plain Exception.
        /// </summary>
        private class RequestException : Exception
        {
            public RequestException(string message) : base(message)
            {
            }

            public HttpStatusCode ResponseCode { get; set; }
        }

        #endregion
    }
}
