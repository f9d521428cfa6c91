using System.Runtime.Serialization;

using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Settings for the VMware integration.
    /// </summary>
    [DataContract]
    public class VmwareControllerOptions : BaseOptions, IVmwareControllerOptions
    {
        [DataMember]
        public bool ForceVShpere65SslThumbprintRetrievalMode
        {
            get;
            set;
        }

        [DataMember]
        public VddkManagedProcessMode VddkManagedProcessMode
        {
            get;
            set;
        }

        [DataMember]
        public bool UseDefaultExtraConfig
        {
            get;
            set;
        }


        /// <summary>
        /// Initialize method for options. Here it is possible to set all default
        /// values via code.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            this.ForceVShpere65SslThumbprintRetrievalMode = false;
            // Falls back to the enum's zero value. CheckEnumDefined in Validate throws unless that
            // value is a defined member.
            this.VddkManagedProcessMode = default(VddkManagedProcessMode);
            this.UseDefaultExtraConfig = false;
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            // Rejects numeric values that are not defined in the enum, such as ones read from
            // stored settings.
            this.CheckEnumDefined(this.VddkManagedProcessMode, nameof(this.VddkManagedProcessMode));
        }
    }
}
