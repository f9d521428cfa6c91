/*
 * Base for stages that wrap another tube, kept in InnerTube.
 */
namespace Lannoto.Store.Tubes
{
    public abstract class TubeConnector : Tube
    {
        protected readonly ITube InnerTube;

        protected TubeConnector(TubeSession session, ITube innerTube) : base(session)
        {
            InnerTube = innerTube;
        }
    }
}
