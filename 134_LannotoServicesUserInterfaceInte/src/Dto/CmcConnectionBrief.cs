/*
 * Holds the settings used to reach a console server: address, port, credential mode, credentials
 * or session token, and whether to remember them.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    [Serializable]
    public class CmcConnectionBrief
    {
        [DataMember]
        public int Type { get; set;  }

        [DataMember]
        public string ServerAddress { get; set;  }

        /// <summary>
        /// The 35710 default comes from the field initializer, which data-contract deserialization
        /// skips, so an incoming message without this member yields 0.
        /// </summary>
        [DataMember]
        public int ServerPort = 35710; // the console's default command port (no file holds the constant it named; 180's copy gives 35710)

        [DataMember]
        public bool UseIntegratedWindowsSecurity { get; set; }
               
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get;  set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string SessionToken { get; set; }

        [DataMember]
        public bool RememberSettings { get; set;  }

        [DataMember]
        public bool RememberMe { get;  set; }
    }
}
