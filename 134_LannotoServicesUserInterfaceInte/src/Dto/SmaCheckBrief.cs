/*
 * Reports a check result made of a renewal URL, an all-valid flag and a count of days until
 * expiry.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SmaCheckBrief
    {
        [DataMember]
        public string RenewalUrl
        {
            get;
            set;
        }

        [DataMember]
        public bool AllValid
        {
            get;
            set;
        }

        /// <summary>
        /// This is a plain int with no lower bound here, so zero or negative values can arrive.
        /// </summary>
        [DataMember]
        public int DaysUntilExpired
        {
            get;
            set;
        }
    }
}
