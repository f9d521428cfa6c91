namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing.Factories;
    using System;

    /// <summary>
    /// Holds instances.
    /// </summary>
    public class InstanceHolder : IDisposable
    {
        /// <summary>
        /// Lazily leases a basic formatter.
        /// </summary>
        private Lazy<ILease<IBasicFormatter>> basicFormatterLazyLease = new Lazy<ILease<IBasicFormatter>>(()

            // Return a lease from the basic formatter factory.
            => FactoryManager.Instance.BasicFormatterFactory.Create());

        /// <summary>
        /// Lazily leases a trace text formatter.
        /// </summary>
        private Lazy<ILease<ITraceTextFormatter>> textFormatterLazyLease = new Lazy<ILease<ITraceTextFormatter>>(()

            // Return a lease from the trace text formatter factory.
            => FactoryManager.Instance.TraceTextFormatterFactory.Create());

        /// <summary>
        /// Lazily leases a text renderer.
        /// </summary>
        private Lazy<ILease<ITextRenderer>> textRendererLazyLease = new Lazy<ILease<ITextRenderer>>(()

            // Return a lease from the text renderer factory.
            => FactoryManager.Instance.TextRendererFactory.Create());

        /// <summary>
        /// Gets the basic formatter, creating it the first time it is accessed.
        /// </summary>
        protected IBasicFormatter basicFormatter { get { return basicFormatterLazyLease.Value.Instance; } }

        /// <summary>
        /// Gets the trace text formatter, creating it the first time it is accessed.
        /// </summary>
        protected ITraceTextFormatter textFormatter { get { return textFormatterLazyLease.Value.Instance; } }

        /// <summary>
        /// Gets the text renderer, creating it the first time it is accessed.
        /// </summary>
        protected ITextRenderer textRenderer { get { return textRendererLazyLease.Value.Instance; } }

        /// <summary>
        /// Disposes of the shared instances, only if they were created.
        /// </summary>
        public virtual void Dispose()
        {
            // IsValueCreated is checked so that disposing never creates a lease just to release
            // it. Leases that were never touched are left alone.
            if (basicFormatterLazyLease.IsValueCreated) basicFormatterLazyLease.Value.Dispose();
            if (textFormatterLazyLease.IsValueCreated) textFormatterLazyLease.Value.Dispose();
            if (textRendererLazyLease.IsValueCreated) textRendererLazyLease.Value.Dispose();
        }
    }
}
