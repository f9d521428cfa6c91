using Lannoto.Common.Tracing.Sources;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// A provider that writes to its own trace source, named after the component (see
    /// ComponentNames) and so logged to "{component}.log" once the plugin configures it.
    /// </summary>
    public abstract class BaseComponent
    {
        protected ITraceSource Logger { get; set; }

        readonly string componentName;

        protected string ComponentName => componentName;

        protected BaseComponent(string componentName)
        {
            this.componentName = componentName;
            Init();
        }

        /// <summary>
        /// Opens the component's trace source unless it has one.
        /// </summary>
        public virtual void Init()
        {
            if (Logger == null)
            {
                Logger = ServiceTracing.InitTraceSource(componentName);
            }
        }
    }
}
