/*
 * Base for pipeline stages: ties each stage to its session, reads tracing and options through that
 * session, and keeps a name that also serves as the trace caller.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Tubes
{
    public abstract class Tube : ITube
    {
        protected readonly TubeSession Session;
        protected ITraceSource Tracer => Session.TraceSource;
        protected ITubeOptions Options => Session.Options;
        protected string _name;
        protected object TraceCaller;

        protected Tube(TubeSession session)
        {
            Session = session;
            Name = null;
        }

        public string Name
        {
            get { return _name; }

            set
            {
                // A null name falls back to the runtime type name with the object itself as trace
                // caller; the constructor passes null, so this is the default.
                if (value == null)
                {
                    _name = GetType().Name;
                    TraceCaller = this;
                }
                else
                {
                    _name = value;
                    TraceCaller = value;
                }
            }
        }
    }
}
