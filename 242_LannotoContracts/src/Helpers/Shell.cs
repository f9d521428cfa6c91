/*
 * Creates an object from a factory on construction and hands it back to that same factory on
 * disposal, so a using block bounds its lifetime.
 */
using Lannoto.Contracts.Interfaces;
using System;

namespace Lannoto.Contracts.Helpers
{
    public class Shell<TObject> : IDisposable where TObject : class
    {
        public TObject Object;
        private readonly IBasicFactory<TObject> factory;

        public Shell(IBasicFactory<TObject> factory)
        {
            this.factory = factory;

            this.Object = factory.Create();
        }

        /// <summary>
        /// Releases only while Object is non-null and then clears it, so a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.Object != null)
            {
                factory.Release(Object);
                this.Object = null;
            }
        }
    }
}
