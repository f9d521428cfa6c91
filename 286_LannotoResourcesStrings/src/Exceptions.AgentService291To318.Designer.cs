namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_291_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_291_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_291_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_291_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_291_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_291_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_291_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_291_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_291_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_291_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_292_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_292_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_293_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_293_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_294_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_294_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_295_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_295_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_296_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_296_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_297_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_297_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_298_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_298_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_299_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_299_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_300_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_300_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_301_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_301_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_302_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_302_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_303_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_303_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_304_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_304_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_305_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_305_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_306_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_306_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_307_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_307_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_308_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_308_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_309_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_309_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_310_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_310_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_311_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_311_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_312_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_312_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_313_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_313_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_314_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_314_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_315_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_315_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_316_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_316_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_317_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_317_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_318_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_318_URL", resourceCulture);
            }
        }
    }
}
