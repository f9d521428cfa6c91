/*
 * Declares a helper class whose only constructor takes no arguments and does nothing.
 */
namespace Lannoto.Providers.Controllers.Helpers {

    internal class HyperVDiskRestoreHelper {
        public HyperVDiskRestoreHelper() {

        }
    }
}
