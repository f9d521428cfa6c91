namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_438 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_438_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_438_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_438_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_438_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_438_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_438_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_439_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_439_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_440_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_440_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_441_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_441_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_442_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_442_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_443_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_443_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_444_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_444_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_445_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_445_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_446_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_446_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_447_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_447_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_448_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_448_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_449_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_449_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_450_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_450_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_451_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_451_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_452_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_452_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_453_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_453_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_454_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_454_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_455_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_455_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_456_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_456_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_457_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_457_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_458_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_458_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_459_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_459_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_460_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_460_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_461_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_461_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_462_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_462_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_463_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_463_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_464_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_464_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_465 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_465_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_465_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_465_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_465_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_465_TS", resourceCulture);
            }
        }
    }
}
