/*
 * Compares sequences by content, element by element in order, using each element's default
 * equality through SequenceEqual. It hashes a sequence by combining its elements' hash codes, so
 * arrays or enumerables with equal contents can act as the same dictionary key. The array
 * overloads delegate to the enumerable ones, so both interfaces give matching results.
 */
namespace Lannoto.Base.Collections
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Contracts.Data.DataStructures;

    /// <summary>
    /// The sequence equality comparer.
    /// </summary>
    /// <typeparam name="T">
    /// Sequence type
    /// </typeparam>
    public class SequenceEqualityComparer<T> : IEqualityComparer<IEnumerable<T>>, IEqualityComparer<T[]>
    {
        #region Static Fields

        /// <summary>
        /// The default instance.
        /// </summary>
        public static readonly SequenceEqualityComparer<T> Instance = new SequenceEqualityComparer<T>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Private, so the shared Instance is the only comparer there is.
        /// </summary>
        private SequenceEqualityComparer()
        {
        }

        #endregion

        #region Public Methods and Operators

        /// <inheritdoc/>
        public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
        {
            // Two nulls count as equal, and a null never equals a non-null sequence.
            if (x == null)
            {
                return y == null;
            }
            return y != null && x.SequenceEqual(y);
        }

        /// <inheritdoc/>
        public int GetHashCode(IEnumerable<T> elements)
        {
            // Sequences that are equal have equal element hashes, which keeps this consistent with
            // Equals.
            return elements.Select(e => e.GetHashCode()).CombineHashCodes();
        }

        /// <inheritdoc/>
        public bool Equals(T[] x, T[] y)
        {
            // The cast selects the IEnumerable overload; without it this call would resolve back
            // to itself and recurse endlessly.
            return Equals((IEnumerable<T>)x, y);
        }

        /// <inheritdoc/>
        public int GetHashCode(T[] obj)
        {
            return GetHashCode((IEnumerable<T>)obj);
        }

        #endregion
    }
}
