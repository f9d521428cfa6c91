using System;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// A wrapper that allows you to use/run some bit of code from a creation to destruction 
    ///  ex. create the object, allow you to use it, then when you're done, it releases.
    ///  It allow for the destruction of the internal object when it's not needed.
    /// </summary>
    /// <typeparam name="TFactory">A non-static object factory that has a method to create and release the factories object</typeparam>
    /// <typeparam name="TObject">Class that needs to be wrapped</typeparam>
    public class FactoryWrapper<TFactory, TObject> : IDisposable
    {
        /// <summary>
        /// The internal object that is being used.
        /// </summary>
        public readonly TObject Object;

        /// <summary>
        /// The factory that has an internal release method
        /// </summary>
        private readonly TFactory factory;

        /// <summary>
        /// The release action to perform
        /// </summary>
        private Action<TFactory, TObject> release;

        /// <summary>
        /// create runs at once in the constructor; if it throws, no wrapper exists and release is
        /// never called.
        /// </summary>
        public FactoryWrapper(TFactory factory, Func<TFactory, TObject> create, Action<TFactory, TObject> release)
        {
            this.factory = factory;
            this.Object = create(factory);
            this.release = release;
        }

        /// <summary>
        /// Call the release method
        /// </summary>
        public void Dispose()
        {
            if (release != null)
            {
                release(factory, this.Object);
                release = null;
            }
        }
    }
}
