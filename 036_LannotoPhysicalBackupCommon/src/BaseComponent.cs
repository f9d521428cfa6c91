using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Common
{
    /// <summary>
    /// A named service component with its own trace source, whose log file takes the component's
    /// name.
    /// </summary>
    public abstract class BaseComponent
    {
        protected BaseComponent(string componentName)
        {
            ComponentName = componentName;
            Logger = ServiceTracing.InitTraceSource(componentName, this);
        }

        public string ComponentName { get; }

        protected ITraceSource Logger { get; set; }

        public virtual void Init()
        {
            Logger.Info($"Init for component {ComponentName} executed.", this);
        }
    }
}
