using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    /// <summary>
    /// A class containing the user credentials used to consume portal endpoints
    /// </summary>
    [Serializable]
    public class UserCredentials
    {
        /// <summary>
        /// Not Required, so sign-in can go by Email alone.
        /// </summary>
        public string AccountId { get; set; }

        [Required]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// DataMember has no effect here because the class has no DataContract, and TwoFaToken is
        /// optional.
        /// </summary>
        [DataMember]
        public string TwoFaToken { get; set; }
    }
}
