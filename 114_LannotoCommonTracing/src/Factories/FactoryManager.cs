/*
 * Process-wide registry of lazily built factories for trace formatting and rendering. The first
 * read of Instance creates the manager and runs the Init hook, which can install factories before
 * any defaults are built. Each factory getter builds a default SingletonFactory on first use, and
 * each setter disposes the previous value before storing the new one. The text renderer default
 * reads a container leased once from RendererContainerFactory, so replacing that factory later
 * does not replace an existing lease.
 */
using System;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Common.Tracing.Factories
{

    public sealed class FactoryManager : IDisposable
    {

        /// <summary>
        /// Runs only when Instance creates a new manager, so assigning it afterwards has no effect
        /// until Reset clears the instance.
        /// </summary>
        public static Action<FactoryManager> Init = null;
        private static FactoryManager instance;


        private ILease<IRendererContainer> rendererContainerLease;
        private IFactory<ITraceTextFormatter> traceTextFormatterFactory;
        private IFactory<IRendererContainer> rendererContainerFactory;
        private IFactory<ITextRenderer> textRendererFactory;
        private IFactory<IBasicFormatter> basicFormatterFactory;


        private FactoryManager()
        {
        }

        public static FactoryManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // Not strictly thread safe but to achieve thread safety we would have to remove the lazy access,
                    // which is something we want if we're going to auto-populate with default mapping code.
                    instance = new FactoryManager();
                    Init?.Invoke(instance);
                }

                return instance;
            }
        }

        /// <summary>
        /// Disposes the current manager's leases and factories; the next Instance read builds a new
        /// manager and runs Init again.
        /// </summary>
        public static void Reset()
        {
            instance?.Dispose();
            instance = null;
        }

        public static void TryDispose(object obj)
        {
            (obj as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The old value is disposed only if it implements IDisposable, then newValue is stored; by
        /// default that is null for reference types.
        /// </summary>
        public static void TryDisposeAndSet<T>(ref T obj, T newValue = default)
        {
            TryDispose(obj);
            obj = newValue;
        }

        /// <summary>
        /// Each setter disposes what it replaces, so assigning null releases every stored lease and
        /// factory.
        /// </summary>
        public void Dispose()
        {
            RendererContainerLease = null;
            TraceTextFormatterFactory = null;
            RendererContainerFactory = null;
            TextRendererFactory = null;
            BasicFormatterFactory = null;
        }

        /// <summary>
        /// Double-checked lock on this manager, so the allocator runs only while the field is still
        /// null when checked again under the lock; a null result leaves the field null and a later
        /// call tries again.
        /// </summary>
        private T AllocateOnce<T>(ref T instance, Func<T> allocator)
        {
            if (instance == null)
            {
                lock (this)
                {
                    if (instance == null)
                    {
                        instance = allocator();
                    }
                }
            }

            return instance;
        }

        private IFactory<T> GetSingletonFactory<T>(ref IFactory<T> factoryInstance, Func<T> instanceAllocator)
        {
            // The default instance is built inside the allocator, so it is created only when no
            // factory is stored yet.
            var factory = AllocateOnce(ref factoryInstance, () => new SingletonFactory<T>(instanceAllocator()));
            return factory;
        }

        private ILease<IRendererContainer> RendererContainerLease
        {
            get
            {
                // The lease is created once from whichever container factory is current and then
                // kept until it is disposed or replaced.
                return AllocateOnce(ref rendererContainerLease, () => RendererContainerFactory.Create());
            }
            set
            {
                TryDisposeAndSet(ref rendererContainerLease, value);
            }
        }


        private IRendererContainer RendererContainer
        {
            get
            {
                return RendererContainerLease.Instance;
            }
        }

        public IFactory<ITraceTextFormatter> TraceTextFormatterFactory
        {
            get
            {
                // Default layout: argument 0 is written as a timestamp to tenths of a second, 3
                // and 4 are left-aligned in 6 and 25 characters, and 2 follows the closing
                // bracket.
                return GetSingletonFactory(ref traceTextFormatterFactory, () => new SimpleTextFormatter(
                    "[{0:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'f} {1} {3,-6} {4,-25}] {2}",
                    "An error has occurred",
                    null,
                    5));
            }
            set
            {
                TryDisposeAndSet(ref traceTextFormatterFactory, value);
            }
        }

        public IFactory<IRendererContainer> RendererContainerFactory
        {
            get
            {
                return GetSingletonFactory(ref rendererContainerFactory, () => new RendererContainer());
            }
            set
            {
                TryDisposeAndSet(ref rendererContainerFactory, value);
            }
        }

        public IFactory<ITextRenderer> TextRendererFactory
        {
            get
            {
                // The default text renderer is built over the shared leased container, so it uses
                // whatever renderers that container holds.
                return GetSingletonFactory(ref textRendererFactory, () => new TextRenderer(RendererContainer));
            }
            set
            {
                TryDisposeAndSet(ref textRendererFactory, value);
            }
        }

        public IFactory<IBasicFormatter> BasicFormatterFactory
        {
            get
            {
                return GetSingletonFactory(ref basicFormatterFactory, () => new BasicFormatter());
            }
            set
            {
                TryDisposeAndSet(ref basicFormatterFactory, value);
            }
        }
    }

}
