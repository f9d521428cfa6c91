namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_127_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_127_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_127_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_127_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_127_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_127_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_127_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_127_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_128_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_128_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_129_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_129_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_130_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_130_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_131_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_131_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_132_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_132_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_133_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_133_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_134_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_134_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_135_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_135_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_136_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_136_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_137_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_137_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_138_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_138_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_139_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_139_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_140_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_140_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_141_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_141_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_142_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_142_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_143_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_143_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_144_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_144_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_145_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_145_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_146_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_146_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_147_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_147_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_148_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_148_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_149_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_149_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_150_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_150_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_151_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_151_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152_ICON", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152_SOL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152_TS", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_152_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_152_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Returns the formatted resource string.
        /// </summary>
        public static string ALTERR_SUBAGENTSERVICE_153 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153", resourceCulture);
            }
        }
    }
}
