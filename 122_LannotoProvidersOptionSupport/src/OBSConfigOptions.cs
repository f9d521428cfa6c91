/*
 * Holds four port settings. Initialize lets the base class set its defaults first and then assigns
 * fixed ports in the 36000 to 36100 range. Validate runs the base checks first and then bounds
 * each port.
 */
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    public class OBSConfigOptions : BaseOptions, IOBSConfigOptions
    {
        public int ControlPort
        {
            get;
            set;
        }

        public int BusPort
        {
            get;
            set;
        }

        public int ReplicationDataPort
        {
            get;
            set;
        }

        public int UiServicePort
        {
            get;
            set;
        }
        protected override void Initialize()
        {
            base.Initialize();
            ControlPort = 36001;
            BusPort = 36000;
            ReplicationDataPort = 36100;
            UiServicePort = 36050;
        }

        protected override void Validate()
        {
            base.Validate();
            // Each port is passed the bounds 1 and 65535 inclusive, so 0 and 65536 are both
            // rejected. Nothing here requires the four ports to differ from one another.
            this.CheckBetweenInclusive(this.ControlPort, 1, 65535, nameof(this.ControlPort));
            this.CheckBetweenInclusive(this.BusPort, 1, 65535, nameof(this.BusPort));
            this.CheckBetweenInclusive(this.ReplicationDataPort, 1, 65535, nameof(this.ReplicationDataPort));
            this.CheckBetweenInclusive(this.UiServicePort, 1, 65535, nameof(this.UiServicePort));
        }

    }
}
