/*
 * String pieces for building S3 endpoint URLs: a secure and a plain scheme prefix, domain suffixes
 * for several hosted S3-compatible services, and a local endpoint.
 */
namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// Central place for the global static S3GlobalConstants values.
    /// </summary>
    public static class S3GlobalConstants
    {
        public const string SecureServiceUrlPrefix = "https://";
        public const string LocalServiceUrlPrefix = "http://";
        public const string AWSServiceBaseUrl = ".amazonaws.com";
        public const string WasabiServiceBaseUrl = ".wasabisys.com";
        public const string ImpossibleCloudServiceBaseUrl = ".storage.impossibleapi.net";
        public const string BackBlazeServiceBaseUrl = ".backblazeb2.com";
        /// <summary>
        /// Holds host and port but carries no scheme prefix of its own.
        /// </summary>
        public const string LocalhostBaseUrl = "127.0.0.1:9000";
    }
}
