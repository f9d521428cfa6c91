using System.Runtime.Serialization;
using System;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Proxmox configuration options.
    /// </summary>
    [DataContract]
    public sealed class ProxmoxControllerOptions : BaseOptions, IProxmoxControllerOptions
    {
        /// <summary>
        /// The minimum is inclusive and the maximum exclusive: 8.4 up to, but not including, 10.0
        /// is accepted.
        /// </summary>
        public static readonly Version DefaultPveMinVersionInclusive = new Version(8, 4);
        public static readonly Version DefaultPveMaxVersionExclusive = new Version(10, 0);

        // Serialize string version of the version numbers because we save setting values in a registry so we cannot save version types there...
        [DataMember(Name = nameof(PveMinVersion))]
        private string PveMinVersionText
        {
            // Throws if PveMinVersion is null, so serialization needs both versions to be set.
            get { return this.PveMinVersion.ToString(); }
            // Version.Parse throws on null or malformed text, so a bad stored value fails
            // deserialization instead of leaving a default.
            set { this.PveMinVersion = Version.Parse(value); }
        }
        [DataMember(Name = nameof(PveMaxVersion))]
        private string PveMaxVersionText
        {
            get { return this.PveMaxVersion.ToString(); }
            set { this.PveMaxVersion = Version.Parse(value); }
        }

        /// <summary>
        /// Not serialized directly. The private text properties above carry these values under the
        /// same member names.
        /// </summary>
        public Version PveMinVersion { get; set; }
        public Version PveMaxVersion { get; set; }

        /// <summary>
        /// Default temporary base directory for temporary files and directories on the
        /// host.
        /// </summary>
        [DataMember]
        public string DefaultHostTmpBaseDir
        {
            get;
            set;
        }

        /// <summary>
        /// Custom location and file name where to dump the machine configuration.
        /// </summary>
        [DataMember]
        public string DumpTempLocation
        {
            get; set;
        }

        /// <summary>
        /// Initialize method for options. Here it is possible to set all default
        /// values via code.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            this.PveMinVersion = DefaultPveMinVersionInclusive;
            this.PveMaxVersion = DefaultPveMaxVersionExclusive;
            this.DefaultHostTmpBaseDir = "/var/tmp";
            // Null by default, meaning no custom dump location is set.
            this.DumpTempLocation = null;
        }

        /// <summary>
        /// Validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();

            // Equal versions are also rejected, because an empty half-open range would accept no
            // version.
            if (this.PveMinVersion >= this.PveMaxVersion)
            {
                throw new ValidationException(
                    this.GetType(),
                    $"{nameof(this.PveMinVersion)} must be less than {nameof(this.PveMaxVersion)}",
                    new System.Collections.Generic.Dictionary<string, object> {
                        { nameof(this.PveMinVersion), this.PveMinVersion },
                        { nameof(this.PveMaxVersion), this.PveMaxVersion },
                    }
                );
            }
        }
    }
}
