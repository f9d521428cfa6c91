namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_164_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_164_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_165_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_165_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_166_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_166_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_167_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_167_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_168_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_168_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_169_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_169_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_170_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_170_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_171_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_171_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_172_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_172_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_188_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_188_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_189_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_189_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_190_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_190_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_191_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_191_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_192_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_192_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_193_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_193_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_194_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_194_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_195_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_195_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_196_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_196_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_197_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_197_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_198_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_198_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_199_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_199_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_200_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_200_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_201_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_201_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_202_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_202_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_203_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_203_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_204_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_204_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_205_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_205_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_206_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_206_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_207 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_207_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_207_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_207_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207_SOL", resourceCulture);
            }
        }
    }
}
