/*
 * Identifiable switch for data verification. It is on by default for instances built in code.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class DataVerificationSetting : IIdentifiable
    {
        public const bool DefaultDataVerificationSettingEnabled = true;

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public bool DataVerificationSettingEnabled { get; set; }

        /// <summary>
        /// Only instances built in code get this default. A DataContractSerializer builds objects
        /// without running constructors.
        /// </summary>
        public DataVerificationSetting()
        {
            DataVerificationSettingEnabled = DefaultDataVerificationSettingEnabled;
        }
    }
}
