/*
 * Data contract for the credentials an endpoint manager authenticates with. Username and Password
 * are still serialized but raise compiler warnings wherever they are used, so AccessKey is the
 * only member not marked obsolete.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerAuthenticationDetails
    {
        [Obsolete("Username and Password authentication is no longer valid for endpoint backup installations")]
        [DataMember]
        public string Username { get; set; }

        [Obsolete("Username and Password authentication is no longer valid for endpoint backup installations")]
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string AccessKey { get; set; }
    }
}
