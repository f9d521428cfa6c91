/*
 * Extension predicates that classify an AmazonS3Exception by its HTTP status, and in one case also
 * by error type and code. A 403 can satisfy both IndicatesObjectStillProtected and
 * InvalidRetentionPeriodSet.
 */
using System.Net;

using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace Lannoto.Store.Foundation.Providers.S3.Helpers
{
  internal static class AmazonS3ExceptionHelpers
  {
    public static bool IndicatesObjectNotFound( this AmazonS3Exception ex )
    {
      return ex.StatusCode == HttpStatusCode.NotFound;
    }

    public static bool IndicatesObjectStillProtected( this AmazonS3Exception ex )
    {
      return ex.StatusCode == HttpStatusCode.Forbidden;
    }

    public static bool InvalidRetentionPeriodSet( this AmazonS3Exception ex )
    {
      // Example: a 400 with Sender and AccessDenied gives true, while a 403 carrying
      // InvalidArgument gives false.
      if ( ex.StatusCode == HttpStatusCode.BadRequest || ex.StatusCode == HttpStatusCode.Forbidden )
      {
        if ( ex.ErrorType == ErrorType.Sender && ex.ErrorCode == S3ErrorCodes.AccessDenied )
        {
          return true;
        }
      }

      return false;
    }
  }
}
