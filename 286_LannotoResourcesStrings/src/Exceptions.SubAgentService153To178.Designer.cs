namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_SUBAGENTSERVICE_153_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_153_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_153_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_153_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_153_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_153_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_154_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_154_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_155_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_155_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_156_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_156_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_157_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_157_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_158_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_158_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_159_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_159_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_160_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_160_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_161_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_161_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_162_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_162_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_163_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_163_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_164_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_164_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_165_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_165_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_166_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_166_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_167_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_167_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_168_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_168_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_169_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_169_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_170_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_170_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_171_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_171_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_172_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_172_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_173_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_173_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_174_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_174_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_175_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_175_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_176_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_176_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_177_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_177_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_178_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_178_URL", resourceCulture);
            }
        }
    }
}
