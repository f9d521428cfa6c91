/*
 * Carries the parameters of a verification run: where to verify, the backup version format and
 * time, and the customer. It also holds the deep and sandbox switches, a decryption key or a flag
 * to load it from configuration, and a realm selector. Extra restore details travel as a
 * serialized string. They are turned into an object on first read and cached until the string
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class VerificationParameters : BaseOperationParameters
    {
        [DataMember]
        public BackupLocation VerificationLocation { get; set; }

        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public DateTime VersionTime { get; set; }

        [DataMember]
        public bool DeepVerification { get; set; }

        [DataMember]
        public bool Sandbox { get; set; }

        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }

        private string _serializedExtraInformation;

        private RestoreAdditionalInformation _restoreAdditionalInformation;

        [DataMember]
        public string SerializedExtraInformation
        {
            get => _serializedExtraInformation;
            set {
                // Clearing the cache on each assignment makes the next read of
                // RestoreAdditionalInformation parse the new string instead of returning the old
                // object.
                _serializedExtraInformation = value;
                _restoreAdditionalInformation = null;
            }
        }

        public RestoreAdditionalInformation RestoreAdditionalInformation
        {
            get
            {
                // A null result from Deserialize is not cached, so in that case the string is
                // parsed again on every read.
                if (_restoreAdditionalInformation == null)
                {
                    _restoreAdditionalInformation = RestoreAdditionalInformation.Deserialize(SerializedExtraInformation);
                }

                return _restoreAdditionalInformation;
            }
        }

        #region Rendering

        /// <summary>
        /// Base entries go in first, so a same-named key here replaces the base value. The location
        /// is reduced to its ID, and the key text is replaced by a flag telling whether it is
        /// non-empty.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props[nameof(VerificationLocation)] = VerificationLocation?.ID;
            props[nameof(VersionTime)] = VersionTime;
            props[nameof(BackupVersionFormat)] = BackupVersionFormat;
            props[nameof(CustomerId)] = CustomerId;
            props[nameof(LoadDecryptionKeyFromConfig)] = LoadDecryptionKeyFromConfig;
            props[nameof(Sandbox)] = Sandbox;
            props[nameof(DeepVerification)] = DeepVerification;
            props[nameof(RealmSelector)] = RealmSelector;
            props[nameof(SerializedExtraInformation)] = SerializedExtraInformation;
            props["Decryption key populated"] = !string.IsNullOrEmpty(DecryptionKey);
        }

        #endregion
    }
}
