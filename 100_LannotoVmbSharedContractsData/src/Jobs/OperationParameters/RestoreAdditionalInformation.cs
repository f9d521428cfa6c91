namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    using Lannoto.Common.Tracing.Formatters;
    using Lannoto.Common.Utils.Serialization;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Extra restore data passed to VMB as a JSON string inside
    /// RestoreParameters.SerializedExtraInformation.
    /// </summary>
    public class RestoreAdditionalInformation : IRenderableAsProperties
    {
        /// <summary>
        /// Set by VPS to let VMB know if any additional action must be taken after the restore completes. Specifically, if VPS uploads the template to S3
        /// or not.
        /// </summary>
        public Guid RealmId { get; set; }

        /// <summary>
        /// The output of this must round-trip through Deserialize, because RestoreParameters parses
        /// the same string back into this type.
        /// </summary>
        public string Serialize()
        {
            return JsonSerializerHelper.SerializeToString(this);
        }

        /// <summary>
        /// Turns the text of SerializedExtraInformation back into an object. Parsing is delegated
        /// entirely to JsonSerializerHelper.
        /// </summary>
        public static RestoreAdditionalInformation Deserialize(string serializedAdditionalInfo)
        {
            return JsonSerializerHelper.DeserializeFromString<RestoreAdditionalInformation>(serializedAdditionalInfo);
        }

        /// <summary>
        /// Only RealmId is rendered.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(this.RealmId)] = this.RealmId;
        }
    }
}
