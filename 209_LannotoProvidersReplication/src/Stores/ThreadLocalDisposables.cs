using System;
using System.Collections.Concurrent;
using System.Threading;
namespace Lannoto.Providers.Replication.Stores
{
    /// <summary>
    /// This class is a duplicate of a standard .NET ThreadLocal but it keeps track
    /// of the values created so we can Dispose of them performantly when an outer object is Disposed.
    /// </summary>
    internal sealed class ThreadLocalDisposables<T> : IDisposable where T : System.IDisposable
    {
        /// <summary>Backing <see cref="ThreadLocal{T}" />.</summary>
        public readonly ThreadLocal<T> _threadLocal;
        /// <summary>Thread-safe reference that we can enumerate for disposal.</summary>
        public readonly ConcurrentBag<T> _values;
        /// <summary>Initializes the <see cref="ThreadLocalDisposables{T}" /> class.</summary>
        /// <param name="valueFactory">The factory that creates new objects.</param>
        public ThreadLocalDisposables(Func<T> valueFactory)
        {
            _values = new ConcurrentBag<T>();
            _threadLocal = new ThreadLocal<T>(() =>
            {
                // This runs once per thread on the first Value access. Recording each value in the
                // bag lets Dispose reach the values of every thread, not only the calling one.
                T newValue = valueFactory();
                _values.Add(newValue);
                return newValue;
            });
        }
        /// <summary>Returns a string representation for this instance that is the string
        /// representation of the value of the <see cref="Value"/> property.</summary>
        /// <returns>A string representation for this instance that is the string representation of the
        /// value of the <see cref="Value"/> property.
        /// </returns>
        public override string ToString() => _threadLocal.ToString();
        /// <summary>Gets whether the value of this instance has been created.</summary>
        /// <remarks>If the <seealso cref="Value"/> is not created, repeated accesses might
        /// return different values.</remarks>
        public bool IsValueCreated => _threadLocal.IsValueCreated;
        /// <summary>Gets the value of this instance for the current thread.</summary>
        /// <remarks>One should only access the Value property once per thread.  Someone
        /// might hold onto the instance on the stack if needed.
        /// </remarks>
        public T Value => _threadLocal.Value;
        /// <summary>This will be called when we need to dispose all of the objects.</summary>
        /// <remarks>Be sure to release any resources in each object's own Dispose.</remarks>
        /// <seealso cref="IDisposable"/>
        public void Dispose()
        {
            // The ThreadLocal is disposed first, so further Value access throws instead of
            // creating values that the bag would miss.
            _threadLocal.Dispose();
            // ToArray takes a snapshot of the bag. A Dispose that throws stops the rest of the
            // values from being disposed.
            Array.ForEach(_values.ToArray(), t => t.Dispose());
        }
    }
}
