/*
 * Error-code constants, each equal to its own name through nameof, so AccessDenied is
 * "AccessDenied", compared case-sensitively against ErrorCode.
 */
namespace Lannoto.Store.Foundation.Providers.S3
{
  internal static class S3ErrorCodes
  {
    public const string ObjectLockNotEnabled = nameof( ObjectLockNotEnabled );
    public const string InvalidArgument = nameof( InvalidArgument );
    public const string AccessDenied = nameof( AccessDenied );
  }
}
