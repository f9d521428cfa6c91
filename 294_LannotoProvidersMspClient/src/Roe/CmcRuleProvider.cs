using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using WelleRix.Sdk.Contracts.Data.Settings;
using WelleRix.Sdk.Contracts.Interfaces;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Mappers;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PlatformApi;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.SblStore;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.MspClient.Roe
{
	/// <summary>
	/// Resolves endpoint rules for the current region, caches them per region for a day, and
	/// throttles calls both globally (server Sleep-Until) and per call (MaxFrequency).
	/// </summary>
	public class CmcRuleProvider : ICmcRuleProvider
	{
		private readonly ILogProvider logProvider;
		private readonly IProviderFactory providerFactory;
		private readonly ICmcSdkSettings _sdkSettings;
		private readonly object _syncLock = new object();
		private string _regionIdCache;
		private IDictionary<string, SdkRulesOfEngagement<ApiCallIdentifier>> _rulesOfEngagementCache;
		private DateTime _lastRulesSync = DateTime.MinValue;
		private const string DefaultRegion = "eu-central-1";
		public const string GlobalRegionKey = "RegionId";
		private DateTime _sleepUntil;

		public CmcRuleProvider(ILogProvider logProvider, IProviderFactory providerFactory)
		{
			this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
			this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));

			// SDK settings are read once here; later changes to the API keys or platform URL are
			// not picked up until a new instance is built.
			using (var mspConfigOptions = SblStoreHelper.GetInception().GetOptions<IMspConfigurationOptions>(true))
			{
				var mspOptions = mspConfigOptions.Component;
				var _apiKeyPair = new CmcApiKeys(mspOptions.PlatformApiKey, mspOptions.ProductApiKey);
				_sdkSettings = new CmcSdkSettings(providerFactory.ProfileFolderProvider.MspFolderParent, _apiKeyPair, mspOptions.PlatformApiUrl, true, mspOptions.SignalerPort);
			}

			using (var uow = providerFactory.Config.GetConfigUow(false))
			{
				var region = uow.Globals.Get(GlobalRegionKey);
				var mspConnectionStatus = uow.Globals.Get(Globals.MSP_Connection_Status);

				// A missing or empty stored region falls back to the default, so the region cache
				// is never null after construction.
				_regionIdCache = region == null || string.IsNullOrEmpty(region.Value) ? DefaultRegion : region.Value;

				// If the MSP is unregistered, delete region
				if (Enum.TryParse(mspConnectionStatus?.Value, out MspConnectionStatus status) && status ==
					MspConnectionStatus.Deregistered && region != null)
				{
					var global = new Global
					{
						Key = GlobalRegionKey,
						Value = DefaultRegion
					};

					uow.Globals.Set(global);
					_regionIdCache = DefaultRegion;
				}

				uow.SaveChanges();
			}
		}

		#region Regions

		/// <summary>
		/// An empty access key leaves both the cached and the stored region unchanged.
		/// </summary>
		public void DiscoverRegion(string accessKey)
		{
			if (string.IsNullOrEmpty(accessKey))
			{
				// We can't do anything
				return;
			}

			// The region id is written to the cache before it is persisted, so a failed save still
			// leaves the new region in use for this instance.
			var platformRegion = PlatformRegionResolver.Instance.GetRegion(accessKey);
			_regionIdCache = platformRegion.Id;

			using (var uow = providerFactory.Config.GetConfigUow(false))
			{
				uow.Globals.Set(new Global
				{
					Key = GlobalRegionKey,
					Value = _regionIdCache
				});

				uow.SaveChanges();
			}
		}

		#endregion

		#region Location retrieval

		public string GetBaseUrl(ApiIdentifier apiIdentifier, out ApiKeyPair apiKey)
		{
			apiKey = null;
			var roe = GetRulesOfEngagement();

			if (roe.ApiKeys.TryGetValue(apiIdentifier, out var key))
			{
				apiKey = key;
			}

			// Throws KeyNotFoundException if the rules carry no base URL for this identifier; a
			// missing API key only leaves apiKey null.
			return roe.BaseUrl[apiIdentifier];
		}

		public int GetSignalerPort()
		{
			using (var mspConfigOptions = SblStoreHelper.GetInception().GetOptions<IMspConfigurationOptions>(true))
			{
				return mspConfigOptions.Component.SignalerPort;
			}
		}

		public string GetApiUrl(ApiCallIdentifier apiCallIdentifier)
		{
			var roe = GetRulesOfEngagement();
			if (roe.Rules.ContainsKey(apiCallIdentifier) && !string.IsNullOrEmpty(roe.Rules[apiCallIdentifier].Url))
			{
				return roe.Rules[apiCallIdentifier].Url;
			}

			// Unknown calls or rules with no URL yield an empty string, which callers formatting
			// it get back unchanged.
			return string.Empty;
		}

		/// <summary>
		///  Gets the full API URL
		///  All args in the method will be formatted into the URL in order once the token {0} is placed in (it will always be placed at the start) 
		/// </summary>
		/// <param name="apiCallIdentifier">The ApiCallIdentifier to get the URL for</param>
		/// <param name="apiKey">The ApiKeyPair for accessing the API</param>
		/// <param name="args">The rest of the arguments required to create the URL based on the URL pattern</param>
		/// <returns>The formatted URL</returns>
		public string GetFullApiUrl(ApiCallIdentifier apiCallIdentifier, out ApiKeyPair apiKey, params object[] args)
		{
			apiKey = null;
			var apiURL = GetApiUrl(apiCallIdentifier);

			// The indexer throws for a call identifier absent from the common rules, even though
			// GetApiUrl tolerated it.
			var baseUrl = GetBaseUrl(GetRulesOfEngagement().Rules[apiCallIdentifier].ApiIdentifier, out apiKey);

			// The base URL always fills {0}, so args start at {1}; e.g. UpdateActivity with args
			// ("SID", 42) gives "base/api/SID/infrastructure/agent/update/activity/42".
			List<object> param = new List<object>() { baseUrl };
			param.AddRange(args);

			var uri = string.Format(apiURL, param.ToArray());
			return uri;
		}

		/// <summary>
		///  Gets the full API URL with a given base URL
		///  The given base URL will be formatted into the URL once the '{0}' has been placed in (it will always be placed at the start)
		///  All additional args in the method will be formatted into the URL in order as required.
		/// </summary>
		/// <param name="apiCallIdentifier">The ApiCallIdentifier to get the URL for</param>
		/// <param name="args">The rest of the args for the API URL</param>
		/// <returns>The formatted URL</returns>
		public string GetApiUrl(ApiCallIdentifier apiCallIdentifier, string baseUrl, params object[] args)
		{
			var apiUrl = GetApiUrl(apiCallIdentifier);

			List<object> param = new List<object> { baseUrl };
			param.AddRange(args);

			var uri = string.Format(apiUrl, param.ToArray());
			return uri;
		}

		#endregion

		#region Rules

		public SdkRulesOfEngagement<ApiCallIdentifier> GetRulesOfEngagement()
		{
			lock (_syncLock)
			{
				// The cache is keyed by region, so a region change from DiscoverRegion misses and
				// forces a rebuild.
				if (_rulesOfEngagementCache != null &&
					_rulesOfEngagementCache.TryGetValue(_regionIdCache, out SdkRulesOfEngagement<ApiCallIdentifier> cachedRoe))
				{
					// Occasionally ask for a refresh, in case the transient changes to false
					if (_lastRulesSync.AddDays(1) > DateTime.UtcNow)
					{
						return cachedRoe;
					}
				}

				// Rebuild this cache
				List<PlatformRegionService> regionServices = null;
				try
				{
					regionServices = PlatformRegionResolver.Instance.GetRegionServiceMap();
				}
				catch (Exception e)
				{
					Tracer.Warn("Could not get region services. Falling back to cached rules of engagement.", e, this, nameof(GetRulesOfEngagement));
				}

				// When the service map cannot be fetched, a stale cache is still served; with no
				// cache at all the call fails.
				if (regionServices == null)
				{
					if (_rulesOfEngagementCache == null)
					{
						throw new InvalidOperationException("Could not get rules of engagement for region");
					}

					// Throws KeyNotFoundException if the region changed since the cache was built
					// and the service map is unreachable.
					return _rulesOfEngagementCache[_regionIdCache];
				}

				var newRoeForMultipleRegions = PlatformRegionMapper.FromPlatformServices<ApiCallIdentifier>(
					regionServices,
					new List<PlatformRegion>
					{
						new PlatformRegion
						{
							// Only the current region is requested, so the rebuilt dictionary
							// holds just that region.
							Id = _regionIdCache
						}
					}, ConsumerType.SDK, _sdkSettings);

				// One rules dictionary is shared by every region entry, so throttle state in
				// LastRun is shared too.
				var commonRules = GenerateCommonRules();
				var newRoeDictionary = new Dictionary<string, SdkRulesOfEngagement<ApiCallIdentifier>>();

				foreach (var roe in newRoeForMultipleRegions)
				{
					roe.Rules = commonRules;
					newRoeDictionary.Add(roe.RegionId, roe);
					using (var mspConfigOptions = SblStoreHelper.GetInception().GetOptions<IMspConfigurationOptions>(true))
					{
						var mspOptions = mspConfigOptions.Component;

						roe.SignalerPort = mspOptions.SignalerPort;
					}
				}

				_rulesOfEngagementCache = newRoeDictionary;
				_lastRulesSync = DateTime.UtcNow;
				// Rebuilding discards per-rule LastRun and any SleepUntil set on the previous
				// entry.
				return _rulesOfEngagementCache[_regionIdCache];
			}
		}

		public void ProcessHeaders(WebHeaderCollection webHeaderCollection)
		{
			ExtractHeaders(webHeaderCollection, out DateTime sleepUntil);
			// A response without the header resets the sleep to DateTime.MinValue, which lifts any
			// earlier throttle.
			_sleepUntil = sleepUntil;
			var roe = GetRulesOfEngagement();

			roe.SleepUntil = _sleepUntil;
		}

		/// <summary>
		///     Use to check if a given API call can be made or not
		/// </summary>
		/// <param name="apiCallIdentifier">Api identifier for rule checking. null for general check only</param>
		/// <returns>true if the call can be made, false if we need to wait before making the call</returns>
		public bool CanRun(ApiCallIdentifier apiCallIdentifier)
		{
			try
			{
				var roe = GetRulesOfEngagement();

				// Global server-requested pause applies to every call, even ones with no rule.
				if (roe.SleepUntil > DateTime.UtcNow)
				{
					return false;
				}

				if (roe.Rules.ContainsKey(apiCallIdentifier))
				{
					var rule = roe.Rules[apiCallIdentifier];

					if (rule.SleepUntil > DateTime.UtcNow)
					{
						return false;
					}

					// With MaxFrequency 0 this check always passes; with one hour, a call at 10:00
					// blocks until 11:00.
					if (rule.LastRun.AddMilliseconds(rule.MaxFrequency) > DateTime.UtcNow)
					{
						return false;
					}

					// Checking also claims the slot, so a true result must be followed by the call
					// or undone with ResetCanRun.
					rule.LastRun = DateTime.UtcNow;
				}
			}
			catch (Exception e)
			{
				// Any failure, including no rules at all, is logged and the call is allowed.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
			}

			return true;
		}

		private static Dictionary<ApiCallIdentifier, SdkRule> GenerateCommonRules()
		{
			// {0} is always the base URL; rules with a fixed path segment take fewer args.
			var rulez = new Dictionary<ApiCallIdentifier, SdkRule>
			{
				{
					ApiCallIdentifier.AddFreeSpaceAlert, new SdkRule("{0}/api/{1}/infrastructure/add/freespace/alert",
						ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.ConfigDownload, new SdkRule("{0}/api/{1}/config/download",
						ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.UpdateActivity, new SdkRule("{0}/api/{1}/infrastructure/agent/update/activity/{2}",
						ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.SignIn, new SdkRule("{0}/api/en_gb/SID1/access/account/signin",

						ApiType.Http, ApiIdentifier.Pmgmt)
				},
				{
					ApiCallIdentifier.EmailExists, new SdkRule("{0}/api/SID1/access/email/exists/",
						ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.InstructionPublicKey,
					new SdkRule("{0}/api/{1}/access/instruction/publickey", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.PushMessage, new SdkRule("{0}/api/{1}/infrastructure/{2}/{3}", ApiType.Http,
						ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.LastUpdate, new SdkRule("{0}/api/{1}/infrastructure/lastupdate", ApiType.Http,
						ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.AddBackupFailureUpload,
					new SdkRule("{0}/api/{1}/infrastructure/failure", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.MinSupportedVersion,
					new SdkRule("{0}/api/SID1/access/minsupportedversion/{1}", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.TestConnection,
					new SdkRule("{0}/api/{1}/access/testconnection", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.SplaUsageStatistic,
					new SdkRule("{0}/api/{1}/billing/spla/usagestatistic", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.RefreshSpla,
					new SdkRule("{0}/api/{1}/billing/spla/refresh", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.TimezoneCheck,
					new SdkRule("{0}/api/{1}/access/timezone", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.AllowedTo,
					new SdkRule("{0}/api/{1}/access/allowed", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.FinaliseUploadKeyExchange,
					new SdkRule("{0}/api/{1}/access/publickey/save", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.ResultShortPoll,
					new SdkRule("{0}/api/{1}/comms/respond", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.UnregisterFromControlPanel,
					new SdkRule("{0}/api/{1}/access/unregister", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.GetAgentMspDetails,
					new SdkRule("{0}/api/{1}/access/agentmspdetails", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.AuthenticateWithMsp,
					new SdkRule("{0}/api/{1}/access/authenticate", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.RegisterWithManagementConsole,
					new SdkRule("{0}/api/{1}/access/register", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.AddRunningSyncError,
					new SdkRule("{0}/api/{1}/syncerror/add/{2}", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.AddCompletedOperationHistory,
					new SdkRule("{0}/api/{1}/operationhistory/add/{2}", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.IsBeta, new SdkRule(
						"{0}/api/{1}/access/beta", ApiType.Http, ApiIdentifier.Mgmt)
				},
				{
					ApiCallIdentifier.DownloadRule, new SdkRule("{0}/api/rule/download/{1}/{2}/{3}", ApiType.Http,
						ApiIdentifier.Rule)
				},
				{
					ApiCallIdentifier.SyncOffsiteLocationDetails,
					new SdkRule("{0}/api/{1}/infrastructure/refresh/offsite/location/details",
						ApiType.Http,
						ApiIdentifier.Mgmt)
					{
						MaxFrequency = (long)TimeSpan.FromHours(1).TotalMilliseconds,
						LastRun = DateTime.UtcNow.Subtract(TimeSpan.FromHours(1))
					}
				},
				{
					ApiCallIdentifier.GetMspStorageUsage,
					new SdkRule(
						"{0}/api/{1}/billing/storage/usage", ApiType.Http, ApiIdentifier.Mgmt)
				}
			};
			// A fresh dictionary each time, so rebuilding resets all throttle state.
			return rulez;
		}

		/// <summary>
		/// Extract the 'Sleep-Until' header if it exists
		/// </summary>
		/// <param name="webHeaderCollection">A webheaders collection to extract from</param>
		/// <param name="sleepUntil">The sleepUntil time that has been extracted from the headers</param>
		private static void ExtractHeaders(WebHeaderCollection webHeaderCollection, out DateTime sleepUntil)
		{
			sleepUntil = default(DateTime);
			for (int i = 0; i < webHeaderCollection.Count; i++)
			{
				string headerName = webHeaderCollection.GetKey(i);

				// Header name match is case-sensitive and exact.
				if (headerName.Equals("Sleep-Until"))
				{
					string[] values = webHeaderCollection.GetValues(headerName);

					if (values != null && values.Any())
					{
						// Parsed with the invariant culture and adjusted to UTC; a value without
						// a zone is taken as UTC, and an unparsable value leaves MinValue.
						DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out sleepUntil);
						sleepUntil = DateTime.SpecifyKind(sleepUntil, DateTimeKind.Utc);
					}
				}
			}
		}

		/// <summary>
		///     Reset the rule operation if there's a minimum rule time, to give the ability to call this API again
		/// </summary>
		/// <param name="apiCallIdentifier">ApiCallIdentifier last called for the rule to be reset</param>
		public void ResetCanRun(ApiCallIdentifier apiCallIdentifier)
		{
			var roe = GetRulesOfEngagement();
			if (roe.Rules.ContainsKey(apiCallIdentifier))
			{
				var rule = roe.Rules[apiCallIdentifier];

				// If there's no MaxFrequency, then no need to reset
				if (rule.MaxFrequency <= 0)
				{
					return;
				}

				// Sets the last run back by the max frequency allowed, to allow us to run again without issue
				rule.LastRun = DateTime.UtcNow.AddMilliseconds(-1 * (rule.MaxFrequency + 1));
			}
		}

		public void ResetApiInstance()
		{
			try
			{
				// The next GetRulesOfEngagement rebuilds from the service map; if that fails it
				// throws since no cache remains.
				_rulesOfEngagementCache = null;
			}
			catch (Exception e)
			{
				logProvider.Trace(nameof(ResetApiInstance), e);
			}
		}

		#endregion
	}
}
