/*
 * A user's name and email; DataAnnotations validation rejects null, empty or whitespace values for
 * both.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class UserDetails
    {
        [Required][DataMember]
        public string Name { get; set; }
        [Required][DataMember]
        public string Email { get; set; }
    }
}
