namespace Lannoto.Resources.Strings {
public partial class Exceptions {

    public static string ALTERR_AGENTSERVICE_319 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_319_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_319_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_319_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_319_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_319_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_319_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_320_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_320_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_321_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_321_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_322_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_322_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_323_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_323_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_324_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_324_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_325_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_325_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_326_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_326_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_327_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_327_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_328_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_328_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_329_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_329_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_330_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_330_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_331_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_331_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_332_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_332_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_333_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_333_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_334_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_334_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_335_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_335_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_336_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_336_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_337_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_337_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_338_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_338_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_339_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_339_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_340_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_340_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_341_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_341_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_342_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_342_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_343_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_343_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_344_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_344_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345_TS", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_345_URL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_345_URL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_346 {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_346", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_346_ICON {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_346_ICON", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_346_SHOW {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_346_SHOW", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_346_SOL {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_346_SOL", resourceCulture);
        }
    }

    public static string ALTERR_AGENTSERVICE_346_TS {
        get {
            return ResourceManager.GetString("ALTERR_AGENTSERVICE_346_TS", resourceCulture);
        }
    }
}
}
