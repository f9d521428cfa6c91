/*
 * Verifies signed license keys and turns their payloads into LicenseDetails, and posts license
 * upgrade requests to a licensing portal over HTTP. VerifyLicenseKey cleans the key and checks an
 * RSA/SHA-1 signature, first against the perpetual public key and then against the subscription
 * key. The key that verifies decides how the payload is read: as pipe-separated perpetual fields
 * or as JSON subscription data. Both readers write into the same LicenseDetails instance that
 * VerifyLicenseKey pre-fills with defaults, and they report failures by setting the out reason and
 * throwing. Build compatibility is judged against the entry assembly's version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.PortalModels.SubscriptionApi.LicenseFunction;
using Lannoto.Providers.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

using Newtonsoft.Json;

namespace Lannoto.Providers.ProfileMigration.Helpers
{
	/// <summary>
	/// Helper class for Licensing related tasks
	/// </summary>
	public static class LicenseHelper
	{
		#region Public Static Methods

		/// <summary>
		/// Calls the Rentevan portal to upgrade V8 licenses to V9
		/// </summary>
		/// <param name="upgradeLicensesRequest">license details to be upgraded</param>
		/// <returns>response from the portal</returns>
		public static UpgradeLicenseResponse CallToRenewV8Licenses(UpgradeLicenseRequest upgradeLicensesRequest)
		{
			// At most three attempts are made. The loop stops early once a 200 status has been
			// stored in statusCode, and otherwise repeats after any exception.
			int tries = 0;
			HttpStatusCode statusCode = HttpStatusCode.Unused;
			// This object is returned as it is if every attempt fails before a body is read, or if
			// the response has no stream.
			UpgradeLicenseResponse response = new UpgradeLicenseResponse();
			do
			{
				tries++;
				try
				{
					string url = "https://licensing-portal.example/prodextweb/api/RentevanSubscription/UpgradeLicenseKeyToLatest";
					string apiKey = "YOUR_API_KEY";

					Tracer.Trace($"URL: { url }", MethodBase.GetCurrentMethod(), nameof(CallToRenewV8Licenses));

					// A new request object is built on each attempt, because a request stream can
					// be written only once.
					var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
					httpWebRequest.Method = WebRequestMethods.Http.Post;
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Headers.Add("X-API-KEY", apiKey);

					using (var requestStream = httpWebRequest.GetRequestStream())
					{
						// The request is sent as a JSON body written as ASCII bytes, and is traced
						// before sending.
						string json = JsonConvert.SerializeObject(upgradeLicensesRequest);
						Tracer.Trace($"Request Json: { json }", MethodBase.GetCurrentMethod(), nameof(CallToRenewV8Licenses));
						byte[] content = Encoding.ASCII.GetBytes(json);
						requestStream.Write(content, 0, content.Length);
					}

					using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
					{
						// The status is stored before anything else happens, so a 200 ends the
						// retry loop even if reading or deserializing the body throws later.
						statusCode = httpResponse.StatusCode;
						if (statusCode != HttpStatusCode.OK)
						{
							throw new Exception($"Renew V8 calls failed with status code: { statusCode }");
						}

						using (var responseStream = httpResponse.GetResponseStream())
						{
							// With no response stream, the attempt still counts as successful and
							// the initial empty response is returned.
							if (responseStream != null)
							{
								using (var reader = new StreamReader(responseStream))
								{
									string json = reader.ReadToEnd();
									Tracer.Trace($"Response received: { json }", MethodBase.GetCurrentMethod(), nameof(CallToRenewV8Licenses));
									response = JsonConvert.DeserializeObject<UpgradeLicenseResponse>(json);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Every failure, including the exception thrown for a non-200 status, is
					// traced and swallowed here, and the loop condition alone decides whether to
					// retry.
					Tracer.Trace($"Exception occurred while executing api call, retrying if retry count is not exceeded", ex, MethodBase.GetCurrentMethod(), nameof(CallToRenewV8Licenses));
				}
			} while (tries < 3 && statusCode != HttpStatusCode.OK);

			return response;
		}

		/// <summary>
		/// Verify an RENTEVAN license key. This can throw exceptions if there's errors in the key
		/// </summary>
		/// <param name="productBrandManager"> Product brand manager instance</param>
		/// <param name="signedLicenseKey">The signed license key</param>
		/// <param name="deactivated">Indicates whether it's deactivated</param>
		/// <param name="deactivationDate">When the license key was deactivated</param>
		/// <param name="failureReason">Assigned if this method fails</param>
		public static LicenseDetails VerifyLicenseKey(ProductBrandManager productBrandManager, string signedLicenseKey, bool deactivated, DateTime? deactivationDate, out CannotUseLicenseKeyReason failureReason)
		{
			// Both public keys must be present before any parsing happens. If either is missing,
			// the reason is set to InvalidKey and an exception is thrown.
			var publicKeyXmlPerpetual = productBrandManager.PerpetualLicensePublicKey;
			var publicKeyXmlSubscription = productBrandManager.SubscriptionLicensePublicKey;
			failureReason = default(CannotUseLicenseKeyReason);

			if (string.IsNullOrEmpty(publicKeyXmlPerpetual) || string.IsNullOrEmpty(publicKeyXmlSubscription))
			{
				failureReason = CannotUseLicenseKeyReason.InvalidKey;
				throw new Exception("ALTERR_LICENSINGPROVIDER_006"); //Bad or missing public key
			}

			// The key is normalised as it was pasted: trimmed, line breaks and <BR> tags stripped,
			// then all remaining whitespace removed. If that last step throws, the error is only
			// traced and the partly cleaned key is used.
			signedLicenseKey = signedLicenseKey.Trim();
			signedLicenseKey = signedLicenseKey.Replace("\n", "");
			signedLicenseKey = signedLicenseKey.Replace("\r", "");
			signedLicenseKey = signedLicenseKey.Replace("<BR>", "");

			try
			{
				signedLicenseKey = StringUtilities.RemoveAllWhitespace(signedLicenseKey);
			}
			catch (Exception ex)
			{
				Tracer.Trace($"Failed to remove White Spaces.  ERROR: { ex.Message }", MethodBase.GetCurrentMethod(), nameof(VerifyLicenseKey));
			}

			bool verify;

			// The details start unverified and Unlicensed, with permissive feature flags and
			// unlimited guests and restore points. The deserializers overwrite these values, and
			// perpetual keys with fewer fields keep the defaults for the fields they lack.
			// Deactivated and DeactivationDate come from the caller.
			var licenseDetails =
				new LicenseDetails
				{
					Verified = false,
					TrialStartDate = null,
					HciTrialEndDate = null,
					Edition = LicenseKeyEdition.Unlicensed,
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
					SubscriptionStatus = Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.NotApplicable,
					CanAutoRenew = false
				};

			//Check for format
			if (signedLicenseKey.Length <= 172)
			{
				// A key needs more than the 172 signature characters, otherwise it has no payload
				// at all.
				failureReason = CannotUseLicenseKeyReason.InvalidKey;

				throw new Exception("ALTERR_LICENSINGPROVIDER_001"); //Check minimum length
			}

			string clear;
			// The first 172 Base64 characters are the signature. They decode to 128 bytes (43
			// groups of 4 characters give 129 bytes, less one padding byte), which matches the
			// 1024-bit RSA key size. Everything after that is the Base64 payload.
			var signature = signedLicenseKey.Substring(0, 172);
			clear = signedLicenseKey.Substring(172);

			// Invalid Base64 in either part throws FormatException here, with failureReason still
			// at its default.
			var numArray1 = Convert.FromBase64String(signature);
			var numArray2 = Convert.FromBase64String(clear);
			using (var provider = new RSACryptoServiceProvider())
			{
				provider.KeySize = 1024;
				using (var sha1 = new SHA1CryptoServiceProvider())
				{

					// The perpetual key is tried first. If its check fails, the same provider is
					// reloaded with the subscription key, and whichever key verifies sets
					// licenseDetails.Type. If both fail, the reason is set to InvalidKey and an
					// exception is thrown.
					provider.FromXmlString(publicKeyXmlPerpetual);
					verify = provider.VerifyData(numArray2, sha1, numArray1);

					if (!verify)
					{
						provider.FromXmlString(publicKeyXmlSubscription);
						verify = provider.VerifyData(numArray2, sha1, numArray1);

						if (!verify)
						{
							failureReason = CannotUseLicenseKeyReason.InvalidKey;

							throw new Exception("ALTERR_LICENSINGPROVIDER_002"); //Failed verification against public key
						}

						licenseDetails.Type = LicenseType.Subscription;
					}
					else
					{
						licenseDetails.Type = LicenseType.Perpetual;
					}
				}
			}

			// The verified payload bytes are read as ASCII text and passed to the reader for the
			// detected type.
			var licenseString = Encoding.ASCII.GetString(numArray2);

			if (licenseDetails.Type == LicenseType.Subscription)
			{
				DeSerializeSubscriptionLicenseKey(licenseString, licenseDetails, ref failureReason);
			}
			else
			{
				DeSerializePerpetualLicenseKey(licenseString, licenseDetails, ref failureReason);
			}

			return licenseDetails;
		}

		#endregion Public Static Methods

		#region Private Static Methods

		/// <summary>
		/// Maps the portal's subscription status to the shared-contract value of the same name. Any
		/// other value throws ArgumentOutOfRangeException, which ends verification with
		/// failureReason unchanged.
		/// </summary>
		private static SubscriptionStatus Map(Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus subscriptionStatus)
		{
			switch (subscriptionStatus)
			{
				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Active:
					return SubscriptionStatus.Active;

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.Disabled:
					return SubscriptionStatus.Disabled;

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.SuspendedDueToGracePeriodExceeded:
					return SubscriptionStatus.SuspendedDueToGracePeriodExceeded;

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.SubscriptionNotFound:
					return SubscriptionStatus.SubscriptionNotFound;

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.SubscriptionCanceled:
					return SubscriptionStatus.SubscriptionCanceled;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Reads a subscription payload as a JSON RefreshKeyResponse. Seat totals and usage become
		/// the subscription limit and assigned VM count, and the key is marked verified.
		/// </summary>
		private static void DeSerializeSubscriptionLicenseKey(string licenseString, LicenseDetails licenseDetails, ref CannotUseLicenseKeyReason failureReason)
		{
			var refreshKeyResult = JsonConvert.DeserializeObject<RefreshKeyResponse>(licenseString);

			// LicenseId and LicenseKey both take the response's key value.
			licenseDetails.LicenseId = refreshKeyResult.LicenseKey;
			licenseDetails.LicenseKey = refreshKeyResult.LicenseKey;
			licenseDetails.RefreshKeyExpiryDate = refreshKeyResult.ExpiryDate;
			licenseDetails.SubscriptionStatus = Map(refreshKeyResult.SubscriptionStatus);
			// Deactivated is recomputed from the status and replaces the caller's value: it is
			// true only when the status is canceled.
			licenseDetails.Deactivated = refreshKeyResult.SubscriptionStatus == Lannoto.PortalModels.SubscriptionApi.TypeClasses.SubscriptionStatus.SubscriptionCanceled;
			licenseDetails.SubscriptionLimit = refreshKeyResult.TotalLicenseSeats;
			licenseDetails.SubscriptionAssignedVms = refreshKeyResult.SeatsBeingUsed;
			licenseDetails.TrialStartDate = null;
			licenseDetails.Verified = true;
			// Subscription keys carry no version of their own, so the running entry assembly's
			// version is recorded.
			licenseDetails.Version = Assembly.GetEntryAssembly().GetName().Version;

			// Each known edition sets a fixed feature profile. Standard allows 5 guests and turns
			// off cluster, encryption, Exchange restore, deduplication, instant boot and cloud
			// features. Professional maps to Pro and adds GFS. Ultimate adds CDP, GFS and both
			// cloud features. An unknown edition throws.
			switch (refreshKeyResult.Edition)
			{
				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.RentevanEditions.Standard:
					licenseDetails.Edition = LicenseKeyEdition.Standard;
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

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.RentevanEditions.Professional:
					licenseDetails.Edition = LicenseKeyEdition.Pro;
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

				case Lannoto.PortalModels.SubscriptionApi.TypeClasses.RentevanEditions.Ultimate:
					licenseDetails.Edition = LicenseKeyEdition.Ultimate;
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

			// RefreshKeyExpiryDate must have a value here, because .Value on an empty nullable
			// throws InvalidOperationException.
			Tracer.Trace($"Subscription License Key '{licenseString}' has a refresh key expiry date of {licenseDetails.RefreshKeyExpiryDate.Value.ToString("o")} and subscription status {licenseDetails.SubscriptionStatus.ToString()}", MethodBase.GetCurrentMethod().Name, nameof(DeSerializeSubscriptionLicenseKey));
		}

		private static Version ParseLicenseVersion(string licenseVersion)
		{
			if (licenseVersion.Length == 1)
			{
				//V7Lic
				var thisVersion = Assembly.GetEntryAssembly().GetName().Version;

				if (licenseVersion.Equals(thisVersion.Major.ToString()))
				{
					return thisVersion;
				}

				return new Version(licenseVersion + ".0.0.0");
			}

			return new Version(licenseVersion);
		}

		public static bool IsLicenseKeyValidForThisBuild(Version licenseVersion)
		{
			var thisVersion = Assembly.GetEntryAssembly().GetName().Version;

			return ((licenseVersion == thisVersion) || (thisVersion.Major == licenseVersion.Major));
		}

		/// <summary>
		/// Reads a perpetual payload of pipe-separated fields by position, and needs at least 12 of
		/// them. Fields 0 to 11 are: id, valid-till date, expiry date, three sponsor fields,
		/// version, an unread field, guest count, restore-point count and two restore flags. Each
		/// later group of fields is read only when the array is long enough, so shorter keys leave
		/// those flags at their defaults.
		/// </summary>
		private static void DeSerializePerpetualLicenseKey(string licenseString, LicenseDetails licenseDetails, ref CannotUseLicenseKeyReason failureReason)
		{
			string[] licenseDetailsArray = licenseString.Split(new[] { "|" }, StringSplitOptions.None);

			if (licenseDetailsArray.Length < 12)
			{
				failureReason = CannotUseLicenseKeyReason.InvalidKey;

				throw new Exception("ALTERR_LICENSINGPROVIDER_003"); //Not enough details in the license
			}

			licenseDetails.LicenseId = licenseDetailsArray[0];
			licenseDetails.LicenseKey = licenseDetailsArray[0];

			var tpTime = new DateTime();

			// Dates must match yyyy-MM-dd exactly. An unparsable value leaves ValidTill or
			// ExpiryDate at null.
			if (DateTime.TryParseExact(licenseDetailsArray[1], "yyyy-MM-dd", new CultureInfo("en-US"), DateTimeStyles.AssumeUniversal, out tpTime))
			{
				licenseDetails.ValidTill = tpTime;
			}

			if (DateTime.TryParseExact(licenseDetailsArray[2], "yyyy-MM-dd", new CultureInfo("en-US"), DateTimeStyles.AssumeUniversal, out tpTime))
			{
				licenseDetails.ExpiryDate = tpTime;
			}

			licenseDetails.SponserText = licenseDetailsArray[3];
			licenseDetails.SponserUrl = licenseDetailsArray[4];
			licenseDetails.SponsorLogo = licenseDetailsArray[5];
			licenseDetails.Version = ParseLicenseVersion(licenseDetailsArray[6]);

			// A mismatched major version sets the reason to WrongProductVersion and throws before
			// any feature field is read.
			if (!IsLicenseKeyValidForThisBuild(licenseDetails.Version))
			{
				//Has to match one of the known ones here
				failureReason = CannotUseLicenseKeyReason.WrongProductVersion;

				throw new Exception("ALTERR_LICENSINGPROVIDER_004"); //Matchin issue
			}

			// Counts that are missing, unparsable, zero or negative mean unlimited. For example,
			// "0" becomes int.MaxValue, while "5" stays 5.
			var numOfGuests = 0;
			int.TryParse(licenseDetailsArray[8], out numOfGuests);

			var numBackInTimeRestore = 0;
			int.TryParse(licenseDetailsArray[9], out numBackInTimeRestore);

			if (numOfGuests <= 0)
			{
				numOfGuests = int.MaxValue;
			}

			if (numBackInTimeRestore <= 0)
			{
				numBackInTimeRestore = int.MaxValue;
			}

			licenseDetails.AllowedGuests = numOfGuests;
			licenseDetails.AllowedBackInTimeRestore = numBackInTimeRestore;

			// A flag field is true for any text other than "0", including an empty field.
			licenseDetails.AllowRestoreAs = !licenseDetailsArray[10].Equals("0");
			licenseDetails.AllowRestoreImport = !licenseDetailsArray[11].Equals("0");

			if (licenseDetailsArray.Length >= 14)
			{
				// Fields 12 and 13 are read only when there are at least 14 fields, and field 14
				// only when there are at least 15. An unparsable activation count becomes 0.
				licenseDetails.AllowFileLevelRestore = !licenseDetailsArray[12].Equals("0");
				licenseDetails.AllowClusterSupport = !licenseDetailsArray[13].Equals("0");
			}

			if (licenseDetailsArray.Length >= 15)
			{
				try //not critical for license to work
				{
					int activationAllowed;
					int.TryParse(licenseDetailsArray[14], out activationAllowed);

					licenseDetails.ActivationsAllowed = activationAllowed;
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key: ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			//Backwards compat check
			if (licenseDetailsArray.Length >= 19)
			{
				try //not critical for license to work
				{
					// Fields 15 to 18 are read as a block only when all four are present, that is,
					// with at least 19 fields.
					licenseDetails.AllowEncryption = !licenseDetailsArray[15].Equals("0");
					licenseDetails.AllowExchangeRestore = !licenseDetailsArray[16].Equals("0");
					licenseDetails.AllowOffsiteCopies = !licenseDetailsArray[17].Equals("0");
					licenseDetails.AllowCentralManagementConsole = !licenseDetailsArray[18].Equals("0");
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key: ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			if (licenseDetailsArray.Length >= 20)
			{
				try //not critical for license to work
				{
					// Field 19 is a mode code. "1" sets Spla, "2" sets both Spla and OfflineMode,
					// and "3" sets only Spla2. Any other value clears all three.
					licenseDetails.Spla = licenseDetailsArray[19] == "1" || licenseDetailsArray[19] == "2";
					licenseDetails.Spla2 = licenseDetailsArray[19] == "3";
					licenseDetails.OfflineMode = licenseDetailsArray[19] == "2" && licenseDetails.Spla;
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key (SPLA Mode Check): ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			if (licenseDetailsArray.Length >= 22)
			{
				try //not critical for license to work
				{
					// Fields 20 and 21 need at least 22 fields, and fields 22, 23 and 24 each need
					// one more field than the one before.
					licenseDetails.AllowDeduplication = !licenseDetailsArray[20].Equals("0");
					licenseDetails.AllowInstantBoot = !licenseDetailsArray[21].Equals("0");
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key (Dedup and InstantBoot): ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			if (licenseDetailsArray.Length >= 23)
			{
				try //not critical for license to work
				{
					licenseDetails.AllowCloudManagementConsole = !licenseDetailsArray[22].Equals("0");
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key (Control Panel): ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			if (licenseDetailsArray.Length >= 24)
			{
				try //not critical for license to work
				{
					licenseDetails.AllowCdp = !licenseDetailsArray[23].Equals("0");
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key (Allow CDP): ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			if (licenseDetailsArray.Length >= 25)
			{
				try //not critical for license to work
				{
					licenseDetails.AllowGfs = !licenseDetailsArray[24].Equals("0");
				}
				catch (Exception exception)
				{
					Tracer.Trace($"Ignoring error which occurred when verifying License Key (Allow GFS): ", exception, MethodBase.GetCurrentMethod().Name);
				}
			}

			// Cloud backup has no field of its own. It is always copied from the cloud management
			// console flag.
			licenseDetails.AllowCloudBackup = licenseDetails.AllowCloudManagementConsole;

			// Expiry is checked only after every field has been read. A date before today sets the
			// reason to Expired and throws, while a missing expiry date never expires.
			if (licenseDetails.ExpiryDate != null && licenseDetails.ExpiryDate < DateTime.Today)
			{
				failureReason = CannotUseLicenseKeyReason.Expired;

				throw new Exception("ALTERR_LICENSINGPROVIDER_005"); //Expired
			}

			licenseDetails.TrialStartDate = null;
			licenseDetails.HciTrialEndDate = null;
			licenseDetails.Verified = true;

			// Either SPLA mode grants GFS and CDP before the edition is worked out.
			if (licenseDetails.Spla || licenseDetails.Spla2)
			{
				licenseDetails.AllowGfs = true;
				licenseDetails.AllowCdp = true;
			}

			// The edition is found by an exact match of guests, restore points and every feature
			// flag against four fixed profiles, and any difference gives Unknown. Free (limited)
			// needs 2 guests, 28 restore points and all flags off. For example, a 19-field key
			// with Standard's values keeps deduplication and instant boot at their true defaults,
			// so it matches no profile and becomes Unknown.
			if (licenseDetails.AllowedGuests == 2 && licenseDetails.AllowedBackInTimeRestore == 28 && !licenseDetails.AllowRestoreAs && !licenseDetails.AllowRestoreImport && !licenseDetails.AllowFileLevelRestore
				 && !licenseDetails.AllowClusterSupport && !licenseDetails.AllowEncryption && !licenseDetails.AllowExchangeRestore && !licenseDetails.AllowOffsiteCopies
				 && !licenseDetails.AllowCentralManagementConsole && !licenseDetails.AllowDeduplication && !licenseDetails.AllowInstantBoot && !licenseDetails.AllowCloudManagementConsole && !licenseDetails.AllowCloudBackup)
			{
				//Free (limited)
				licenseDetails.Edition = LicenseKeyEdition.LimitedFree;
			}
			else if (licenseDetails.AllowedGuests == 5 && licenseDetails.AllowedBackInTimeRestore == int.MaxValue && licenseDetails.AllowRestoreAs && licenseDetails.AllowRestoreImport && licenseDetails.AllowFileLevelRestore && !licenseDetails.AllowClusterSupport && !licenseDetails.AllowEncryption && !licenseDetails.AllowExchangeRestore && licenseDetails.AllowOffsiteCopies && licenseDetails.AllowCentralManagementConsole && !licenseDetails.AllowDeduplication && !licenseDetails.AllowInstantBoot && !licenseDetails.AllowCloudManagementConsole && !licenseDetails.AllowCloudBackup)
			{
				//Standard
				licenseDetails.Edition = LicenseKeyEdition.Standard;
			}
			else if (licenseDetails.AllowedGuests == int.MaxValue && licenseDetails.AllowedBackInTimeRestore == int.MaxValue && licenseDetails.AllowRestoreAs && licenseDetails.AllowRestoreImport && licenseDetails.AllowFileLevelRestore && licenseDetails.AllowClusterSupport && licenseDetails.AllowEncryption && licenseDetails.AllowExchangeRestore && licenseDetails.AllowOffsiteCopies && licenseDetails.AllowCentralManagementConsole && licenseDetails.AllowDeduplication && licenseDetails.AllowInstantBoot && !licenseDetails.AllowCloudManagementConsole && !licenseDetails.AllowCloudBackup)
			{
				//Pro
				licenseDetails.Edition = LicenseKeyEdition.Pro;
				// Pro grants GFS whatever field 24 said.
				licenseDetails.AllowGfs = true;
			}
			else if (licenseDetails.AllowedGuests == int.MaxValue && licenseDetails.AllowedBackInTimeRestore == int.MaxValue && licenseDetails.AllowRestoreAs && licenseDetails.AllowRestoreImport && licenseDetails.AllowFileLevelRestore && licenseDetails.AllowClusterSupport && licenseDetails.AllowEncryption && licenseDetails.AllowExchangeRestore && licenseDetails.AllowOffsiteCopies && licenseDetails.AllowCentralManagementConsole && licenseDetails.AllowDeduplication && licenseDetails.AllowInstantBoot && licenseDetails.AllowCloudManagementConsole && licenseDetails.AllowCloudBackup)
			{
				//Ultimate
				licenseDetails.Edition = LicenseKeyEdition.Ultimate;
				// Ultimate grants CDP and GFS whatever fields 23 and 24 said.
				licenseDetails.AllowCdp = true;
				licenseDetails.AllowGfs = true;
			}
			else
			{
				//Anything else
				licenseDetails.Edition = LicenseKeyEdition.Unknown;
			}
		}

		#endregion Private Static Methods
	}
}
