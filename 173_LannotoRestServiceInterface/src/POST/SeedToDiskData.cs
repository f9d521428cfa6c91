using System.Runtime.Serialization;

namespace Lannoto.RestService.Interface.POST
{
    /// <summary>
    /// Data required for the SeedToDisk to be successfully executed on the REST Service side
    /// </summary>
    [DataContract]
    public class SeedToDiskData
    {
        /// <summary>
        /// Target path for the seed, together with the credentials used to reach that path, which
        /// can be in a domain.
        /// </summary>
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }
    }
}
