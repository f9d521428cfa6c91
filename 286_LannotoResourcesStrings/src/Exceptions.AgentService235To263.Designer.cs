namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_235_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_235_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_235_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_236_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_236_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_237_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_237_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_238_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_238_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_239_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_239_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_240_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_240_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_241_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_241_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_242_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_242_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_243_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_243_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_244_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_244_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_245_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_245_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_246_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_246_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_247_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_247_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_248_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_248_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_249_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_249_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_250_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_250_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_251_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_251_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_252_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_252_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_253_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_253_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_254_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_254_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_255_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_255_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_256_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_256_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_257_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_257_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_258_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_258_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_259_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_259_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_260_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_260_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_261_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_261_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_262_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_262_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_263 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_263", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_263_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_263_ICON", resourceCulture);
            }
        }
    }
}
