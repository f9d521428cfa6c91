/*
 * Identifiable record that keeps a window and the connection details together, so both are
 * serialized and restored as one saved application setting.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class AppSavedSetting : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public Window Window { get; set; }

        [DataMember]
        public ConnectionDetail ConnectionDetails { get; set; }
    }
}
