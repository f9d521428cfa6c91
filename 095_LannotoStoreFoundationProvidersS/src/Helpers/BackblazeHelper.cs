/*
 * Two static helpers. One does a substring test of a location's service URL against a fixed host
 * fragment; the other builds a BackblazeNativeApi from a key pair and returns its EndPointUrl.
 */
using System;

using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.S3.Backblaze;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Request.Model;
using Amazon.Runtime;
using Amazon.S3;

namespace Lannoto.Store.Foundation.Providers.S3.Helpers
{
  public static class BackblazeHelper
  {
    internal static bool IsBackblaze( this S3BackupLocation s3BackupLocation )
    {
      return s3BackupLocation.ServiceURL.Contains( ".backblazeb2.com" );
    }

    /// <summary>
    /// Each call builds a new BackblazeNativeApi, and nothing is cached between calls.
    /// </summary>
    public static string GetEndPointUrl( string keyId, string applicationKey )
    {
      BackblazeNativeApi backblazeNativeApi = new BackblazeNativeApi( keyId, applicationKey );

      return backblazeNativeApi.EndPointUrl;
    }
  }
}
