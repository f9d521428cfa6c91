namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_AGENTSERVICE_572_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_573_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_573_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_574_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_574_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_575_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_575_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_576_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_576_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_577_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_577_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_578_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_578_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_579_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_579_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_580_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_580_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_581_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_581_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_582_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_582_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_583_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_583_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_584_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_584_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_585_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_585_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_586_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_586_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587_TS1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587_TS1", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_587_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_587_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_588_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_588_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_589_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_589_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_590_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_590_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_591_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_591_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_592_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_592_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_593_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_593_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_594_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_594_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_595_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_595_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_596_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_596_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_597_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_597_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_598_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_598_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_599_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_599_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_600 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_600_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_600_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_600_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600_SOL", resourceCulture);
            }
        }
    }
}
