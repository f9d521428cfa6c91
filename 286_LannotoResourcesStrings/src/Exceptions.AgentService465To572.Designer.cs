namespace Lannoto.Resources.Strings {
    
    
    public partial class Exceptions {
        public static string ALTERR_AGENTSERVICE_465_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_466_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_466_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_467_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_467_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_468_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_468_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_469_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_469_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_470 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_470", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_544_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_544_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_545_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_545_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_546_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_546_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_547_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_547_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_548_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_548_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_549_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_549_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_550_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_550_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_551_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_551_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_552_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_552_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_553_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_553_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_554 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_554", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_556 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_556", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_557 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_557", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_558 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_558", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_559 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_559", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_560_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_560_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_561_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_561_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_562_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_562_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_563_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_563_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_564_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_564_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_565_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_565_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_566_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_566_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_567_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_567_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_568_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_568_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_569_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_569_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_570_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_570_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571_TS", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_571_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_571_URL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_572 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_572_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572_ICON", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_572_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_572_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572_SOL", resourceCulture);
            }
        }
        public static string ALTERR_AGENTSERVICE_572_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_572_TS", resourceCulture);
            }
        }
    }
}
