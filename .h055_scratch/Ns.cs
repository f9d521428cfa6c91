namespace Lannoto.Providers.Controllers { class H055Dummy {} }
namespace Lannoto.Providers.Controllers.CdpLocalControllers { class H055Dummy {} }
namespace Lannoto.Providers.Deduplication.Providers { class H055Dummy {} }
