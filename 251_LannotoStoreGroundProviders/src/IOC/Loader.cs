/*
 * Only holds an empty Load method, so calling it has no further effect.
 */
namespace Lannoto.Store.Ground.Providers.IOC {
    public static class Loader {
        public static void Load() {
        }
    }
}
