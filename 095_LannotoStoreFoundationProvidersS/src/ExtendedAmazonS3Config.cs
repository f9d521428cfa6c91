/*
 * S3 client configuration whose UserAgent is fixed at construction: either the SDK default, or
 * that default followed by an extra product token carrying the entry assembly's version.
 */
using System.Reflection;

using Amazon.S3;

namespace Lannoto.Store.Foundation.Providers.S3
{
    public class ExtendedAmazonS3Config : AmazonS3Config
    {
        private readonly string _userAgent;

        public ExtendedAmazonS3Config(bool vmbUserAgent = false)
        {
            if (vmbUserAgent)
            {
                var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                _userAgent = base.UserAgent + $" Vellarel_VMB/{assemblyVersion}";
            }
            else
            {
                _userAgent = base.UserAgent;
            }
        }

        public override string UserAgent => _userAgent;
    }
}
