namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_381_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_381_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_382_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_382_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_383_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_383_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_384_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_384_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_385_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_385_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_386_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_386_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_387_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_387_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_388_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_388_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_389_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_389_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_390_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_390_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_391_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_391_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_392_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_392_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_393_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_393_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_394_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_394_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_395_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_395_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_396_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_396_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_397_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_397_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_398_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_398_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_399_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_399_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_400_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_400_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_401_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_401_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_402_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_402_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_403_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_403_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_404_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_404_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_405_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_405_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_406_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_406_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_407_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_407_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_408_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_408_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_409 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_409", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_409_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_409_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_409_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_409_SHOW", resourceCulture);
            }
        }
    }
}
