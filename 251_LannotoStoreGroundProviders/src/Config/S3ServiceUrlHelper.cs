using Amazon;
using Amazon.Runtime;
using Amazon.S3.Model;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.S3;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using System;
using System.Text;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
	public static class S3ServiceUrlHelper
	{
		/// <summary>
		/// Works out the service URL for a location. For AWS, Wasabi and Ionos it calls the
		/// provider to get the bucket's region, so it needs valid credentials and network access.
		/// </summary>
		public static string Build(S3BackupLocation backupLocation)
		{
			switch (backupLocation.S3Type)
			{
				case S3BackupLocationType.BackBlaze:
					return BackblazeHelper.GetEndPointUrl(backupLocation.Credential.AccessKey, backupLocation.Credential.SecretAccessKey);

				case S3BackupLocationType.AWS:
				case S3BackupLocationType.Wasabi:
				case S3BackupLocationType.ImpossibleCloud:
					{
						BasicAWSCredentials creds = new BasicAWSCredentials(
							backupLocation.Credential.AccessKey,
							backupLocation.Credential.SecretAccessKey
						);

						// Uses path-style addressing against the global endpoint, so the region
						// lookup works whatever the bucket is named.
						var config = new ExtendedAmazonS3Config(false)
						{
							ServiceURL = GetGlobalServiceUrl(backupLocation.S3Type),
							ForcePathStyle = true
						};

						var s3Client = new ExtendedAmazonS3Client(creds, config);

						var bucketLocationOutput = s3Client.GetBucketLocation(new GetBucketLocationRequest { BucketName = backupLocation.BucketName });

						var region = bucketLocationOutput.Location?.ToString();

						// An empty location result means US East 1, so that region is used in that
						// case.
						if (string.IsNullOrEmpty(region))
						{
							region = RegionEndpoint.USEast1.SystemName;
						}
						// Amazon uses 'EU' as the name for Ireland, which is not a valid service URL name.
						else if (region.Equals("EU", StringComparison.OrdinalIgnoreCase))
						{
							region = RegionEndpoint.EUWest1.SystemName;
						}

						return BuildUrlFromRegion(backupLocation.S3Type, region);
					}

				default:
					// Backblaze never reaches this line. Other types build the URL from the stored
					// Region, which must not be null because it is trimmed.
					return BuildUrlFromRegion(backupLocation.S3Type, backupLocation.Region);
			}
		}

		private static string BuildUrlFromRegion(S3BackupLocationType s3LocationType, string regionValue)
		{
			var region = regionValue.Trim().ToLowerInvariant();

			var stringBuilder = new StringBuilder();

			var prefix = GetPrefix(s3LocationType);
			stringBuilder.Append(prefix);

			// The local endpoint has its own address, so no region goes before it.
			if (prefix != "http://")
			{
				stringBuilder.Append(region);
			}

			var baseUrl = GetBaseUrl(s3LocationType);
			stringBuilder.Append(baseUrl);

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Picks the provider by looking for its domain anywhere in the URL; anything not
		/// recognised is treated as Other.
		/// </summary>
		public static S3BackupLocationType GetS3Type(string serviceUrl)
		{
			if (string.IsNullOrEmpty(serviceUrl))
			{
				// The parameter name is passed as the message, not as the paramName argument.
				throw new ArgumentException(nameof(serviceUrl));
			}

			if (serviceUrl.Contains(".amazonaws.com"))
			{
				return S3BackupLocationType.AWS;
			}
			else if (serviceUrl.Contains(".wasabisys.com"))
			{
				return S3BackupLocationType.Wasabi;
			}
			else if (serviceUrl.Contains(".backblazeb2.com"))
			{
				return S3BackupLocationType.BackBlaze;
			}
			else if (serviceUrl.Contains(".storage.impossibleapi.net"))
			{
				return S3BackupLocationType.ImpossibleCloud;
			}
			else
			{
				return S3BackupLocationType.MinIO;
			}
		}

		public static S3BackupLocationType GetS3Type(Lannoto.Store.Contracts.Locations.S3BackupLocation backupLocation)
		{
			return GetS3Type(backupLocation.ServiceURL);
		}

		private static string GetBaseUrl(S3BackupLocationType s3LocationType)
		{
			switch (s3LocationType)
			{
				case S3BackupLocationType.AWS:
					return ".amazonaws.com";
				case S3BackupLocationType.Wasabi:
					return ".wasabisys.com";
				case S3BackupLocationType.ImpossibleCloud:
					return ".storage.impossibleapi.net";
				case S3BackupLocationType.BackBlaze:
					// Doesn't look like you can build the URL for backblaze like you can with AWS and Wasabi so they are given in the auth call
					throw BackblazeInvalidOperationException();
				default:
					return "127.0.0.1:9000";
			}
		}

		private static string GetPrefix(S3BackupLocationType s3LocationType)
		{
			switch (s3LocationType)
			{
				case S3BackupLocationType.AWS:
				case S3BackupLocationType.Wasabi:
					// AWS and Wasabi service URLs have an s3. prefix to indicate it's an S3 service
					return $"https://s3.";
				case S3BackupLocationType.ImpossibleCloud:
					return "https://";
				case S3BackupLocationType.BackBlaze:
					// Doesn't look like you can build the URL for backblaze like you can with AWS and Wasabi so they are given in the auth call
					throw BackblazeInvalidOperationException();
				default:
					return $"http://";
			}
		}

		/// <summary>
		/// Throws NotSupportedException for Backblaze and Other, even though the message mentions
		/// only AWS and Wasabi.
		/// </summary>
		public static string GetGlobalServiceUrl(S3BackupLocationType type)
		{
			return type switch
			{
				S3BackupLocationType.AWS => "https://s3.amazonaws.com",
				S3BackupLocationType.Wasabi => "https://s3.wasabisys.com",
				S3BackupLocationType.ImpossibleCloud => "https://eu-central-2.storage.impossibleapi.net",
				_ => throw new NotSupportedException("Only AWS and Wasabi locations support a global Service URL"),
			};
		}

		private static InvalidOperationException BackblazeInvalidOperationException()
		{
			return new InvalidOperationException("For Backblaze we get it directly from authorization call");
		}
	}
}
