using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Lannoto.Store.Utils
{
    public static class ExceptionHelpers
    {
        /// <summary>
        /// Throws the exceptions in <paramref name="errors"/> depending on the number of elements.
        /// </summary>
        /// <param name="errors">A sequence of exceptions to throw.</param>
        /// <exception cref="Exception">The single exception in <paramref name="errors"/>.</exception>
        /// <exception cref="AggregateException">An, <see cref="AggregateException"/> with the exceptions in
        /// <paramref name="errors"/> as inner exceptions.
        /// </exception>
        public static void ThrowAsSingleExceptionIfAny(this IEnumerable<ExceptionDispatchInfo> errors)
        {
            if (!(errors?.Any() ?? false))
                return;

            if (errors.Count() == 1)
                errors.Single().Throw();

            throw new AggregateException(errors.Select(edi => edi.SourceException));
        }

        /// <summary>
        /// unwrap single inner exception from aggregate ex
        /// </summary>
        /// <param name="aggregateEx"></param>
        /// <returns></returns>
        public static Exception ToOriginalExceptionIfSingle(this AggregateException aggregateEx)
        {
            if (aggregateEx.InnerExceptions.Count == 1)
                return aggregateEx.InnerException;
            return aggregateEx;
        }
    }
}
