using System;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Interface to be implemented by the components holding and initiating a "Start from Scratch" process.
    /// </summary>
    public interface IStartFromScratch
    {
        /// <summary>
        /// The "Start from Scratch" implementation subscribing components can add a delegate to this property.
        /// </summary>
        Action OnReset { get; set; }

        /// <summary>
        /// Function that will propagate the scraping request through all the "Start from Scratch" dependencies.
        /// </summary>
        void PerformReset();
    }
}
