/*
 * Models one "name: attributes" entry of a Proxmox VM configuration. The attribute text is kept
 * either as a raw comma-separated string or as a parsed key/value dictionary, and the class
 * converts lazily between the two forms. Reads go through Attributes, which parses the raw text on
 * first use. SetAttribute edits the dictionary and clears the raw text, so RawAttributes rebuilds
 * it on the next read. Volume, StorageId and VolumeName are derived from the default-key attribute
 * and cached, and RenderTo copies the setting into a property dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.Proxmox.Contracts;

namespace Lannoto.Providers.Proxmox.Model.Pve
{
    public sealed class VmConfigSetting
        : IVmDevice, IRenderableAsProperties
    {
        // ReSharper disable once InconsistentNaming
        public readonly string QmDeviceName;

        public const string DefaultKey = "file";
        public const string DiskMedia = "disk";

        private readonly string _name;
        private readonly string _defaultKey;
        /// <summary>
        /// A value of -1 means the physical size is unknown. The PhysicalSizeInBytes setter may
        /// replace it only while it is still -1.
        /// </summary>
        private long _pyhsicalSizeInBytes;
        private string _rawAttributes;
        private Dictionary<string, string> _attributes;

        public const string QmDeviceNamePrefix = "drive-";
        public const string QmTpmStateDeviceName = "drive-tpmstate0-backup";

        /// <summary>
        /// Splits the entry into name and attribute text at ':' and trims the attribute text; a
        /// failed split throws ArgumentException.
        /// </summary>
        public VmConfigSetting(
            string entry, long physicalSizeInBytes = -1, string defaultKey = DefaultKey)
        {
            if(!PveUtil.TrySplitInTwo(':', entry, out var parts))
            {
                throw new ArgumentException("Invalid entry: " + entry, nameof(entry));
            }
            _name = parts[0];
            _rawAttributes = parts[1].Trim();
            _pyhsicalSizeInBytes = physicalSizeInBytes;
            _defaultKey = defaultKey;
            // Computed once from the name, so it is fixed for the life of the instance.
            QmDeviceName = GetQmDeviceName(_name);
        }

        public VmConfigSetting(string name, string attributes,
            long physicalSizeInBytes = -1, string defaultKey = DefaultKey)
            : this(name + ":" + attributes, physicalSizeInBytes, defaultKey)
        { }


        /// <summary>
        /// Goes through RawAttributes so that pending dictionary edits on the source are serialized
        /// first. The copy parses its own dictionary and starts with no StorageContent and no
        /// cached volume.
        /// </summary>
        public VmConfigSetting(VmConfigSetting otherSetting)
            : this(otherSetting._name, otherSetting.RawAttributes,
                otherSetting._pyhsicalSizeInBytes, otherSetting._defaultKey)
        { }

        public long PhysicalSizeInBytes
        {
            get => _pyhsicalSizeInBytes;

            set
            {
                // Only a positive size can be set, and only once, replacing the -1 "unknown"
                // marker.
                if(value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                if(_pyhsicalSizeInBytes != -1)
                {
                    throw new InvalidOperationException(
                        "Cannot change this field");
                }
                _pyhsicalSizeInBytes = value;
            }
        }

        public string RawAttributes
        {
            get
            {
                // Rebuilds the raw text from the dictionary. The default-key value comes first
                // without a "key=" prefix, and the other pairs follow as key=value in dictionary
                // enumeration order, separated by commas. For example, {file: "local:d0", size:
                // "8G"} becomes "local:d0,size=8G".
                if(_rawAttributes == null)
                {
                    if(_attributes == null)
                    {
                        throw new NullReferenceException(
                            "Both _rawAttributes and _attributes are null");
                    }
                    var builder = new StringBuilder();
                    if (_attributes.TryGetValue(_defaultKey, out var defaultValue))
                    {
                        builder.Append(defaultValue);
                    }
                    foreach (var pair in _attributes)
                    {
                        if(pair.Key == _defaultKey)
                        {
                            continue;
                        }
                        if (builder.Length > 0)
                        {
                            builder.Append(',');
                        }
                        builder.Append(pair.Key);
                        builder.Append('=');
                        builder.Append(pair.Value);
                    }
                    _rawAttributes = builder.ToString();
                }
                return _rawAttributes;
            }
        }

        private Dictionary<string, string> Attributes
        {
            get
            {
                if(_attributes == null)
                {
                    if(_rawAttributes == null)
                    {
                        throw new NullReferenceException(
                                    "Both _rawAttributes and _attributes are null");
                    }
                    // Empty pieces between commas are dropped. A piece that cannot be split at '='
                    // is stored under the default key, so "local:d0,size=8G" yields file=local:d0
                    // and size=8G. A duplicate key makes ToDictionary throw.
                    _attributes = _rawAttributes
                    .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(individualAttrubute =>
                    {
                        if (!PveUtil.TrySplitInTwo('=', individualAttrubute, out var attributeParts))
                        {
                            attributeParts = new string[] { _defaultKey, individualAttrubute };
                        }
                        return attributeParts;
                    })
                    .ToDictionary(attributeParts => attributeParts[0],
                                  attributeParts => attributeParts[1]);
                }
                return _attributes;
            }
        }

        public bool HasAttribute(string key)
        {
            return Attributes.ContainsKey(key);
        }

        public string GetAttribute(string key, string defaultValue)
        {
            if (!Attributes.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public void SetAttribute(string key, string value)
        {
            // A comma would be read as a separator when the raw text is parsed again, splitting
            // the value into separate attributes.
            if (value.Contains(',') || key.Contains(','))
            {
                throw new ArgumentException(
                    "Attribute key or value cannot contain a comma. Key=" + key +
                    ", Value=" + value);
            }
            Attributes[key] = value;
            // Clears the cached raw text so RawAttributes regenerates it from the edited
            // dictionary.
            _rawAttributes = null;
        }

        /// <summary>
        /// When there is no "media" attribute, the entry counts as a disk.
        /// </summary>
        public string Media => GetAttribute("media", DiskMedia);

        public string File
        {
            // Throws KeyNotFoundException when the entry has no default-key attribute.
            get => Attributes[_defaultKey];
            set => SetAttribute(_defaultKey, value);
        }

        public string Name => _name;

        private (string, string) _volume;

        public (string storageId, string volumeName) Volume
        {
            get
            {
                var cached = _volume;
                // A pair with both parts null marks the volume as not yet computed.
                if(cached.Item1 == null && cached.Item2 == null)
                {
                    _volume = PveUtil.SplitVolumeId(File);
                }
                return _volume;
            }
        }

        public string StorageId => Volume.storageId;

        public string VolumeName => Volume.volumeName;

        public StorageContent StorageContent { get; set; }

        public VmConfigSetting Clone()
        {
            return new VmConfigSetting(this);
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Name)] = _name;
            props[nameof(QmDeviceName)] = QmDeviceName;
            props[nameof(RawAttributes)] = RawAttributes;
            // The size is only emitted when it is known, because -1 means unset.
            if(PhysicalSizeInBytes > 0)
            {
                props[nameof(PhysicalSizeInBytes)] = PhysicalSizeInBytes;
            }
            props.AddOptional(nameof(StorageContent), StorageContent);
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// Maps a config entry name to its qm device name, for example "scsi0" to "drive-scsi0".
        /// "tpmstate0" is the only name that maps to the fixed QmTpmStateDeviceName instead of
        /// using the prefix.
        /// </summary>
        public static string GetQmDeviceName(string deviceId)
        {
            // The "tpmstate0" device gets a fixed qm device name.
            if(deviceId == "tpmstate0")
            {
                return QmTpmStateDeviceName;
            }
            return QmDeviceNamePrefix + deviceId;
        }
    }
}
