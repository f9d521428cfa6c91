#pragma warning disable 1591

namespace Lannoto.Resources.Strings {

    public partial class Exceptions {

        public static string ALTERR_AGENTSERVICE_346_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_346_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_347_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_347_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_348_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_348_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_349_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_349_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_350_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_350_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_351_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_351_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_352_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_352_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_360_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_360_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_361_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_361_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_362_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_362_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_363_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_363_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_364_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_364_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_365_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_365_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_366_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_366_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_367_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_367_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_368_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_368_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_369_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_369_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_370_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_370_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_371_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_371_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_372_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_372_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_373_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_373_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_374_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_374_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_375_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_375_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_376_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_376_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_377_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_377_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_378_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_378_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_379_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_379_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380_SOL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380_TS", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_380_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_380_URL", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_381 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_381_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381_ICON", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_381_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_AGENTSERVICE_381_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_381_SOL", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
