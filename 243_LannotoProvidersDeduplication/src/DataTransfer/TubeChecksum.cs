/*
 * Base for tubes that hash block payloads with MD5, keeping one hash instance per thread in a
 * thread-static field.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    abstract class TubeChecksum : TubeConnector
    {
        /// <summary>
        /// ThreadStatic gives each thread its own instance, since a HashAlgorithm must not be
        /// shared by threads at once. The constructor fills it only for the constructing thread, so
        /// other threads get theirs through OpenOnWorkerThread.
        /// </summary>
        [System.ThreadStatic]
        public static HashAlgorithm Algorithm;

        public TubeChecksum(Tube innerTube)
            : base(innerTube)
        {
            if (Algorithm == null)
            {
                Algorithm = MD5.Create();
            }
        }

        internal protected override void OpenOnWorkerThread()
        {
            base.OpenOnWorkerThread();
            Algorithm = MD5.Create();
        }

        /// <summary>
        /// Clears and drops this thread's instance, then runs the base hook even if clearing
        /// failed, and throws both failures together.
        /// </summary>
        internal protected override void CloseOnWorkerThread()
        {
            IList<System.Exception> exceptionList = null;
            if (Algorithm != null)
            {
                try
                {
                    Algorithm.Clear();
                    Algorithm = null;
                }
                catch (System.Exception exception)
                {
                    LannotoAggregateException.Aggregate(ref exceptionList, exception);
                }
            }
            try
            {
                base.CloseOnWorkerThread();
            }
            catch (System.Exception exception)
            {
                LannotoAggregateException.Aggregate(ref exceptionList, exception);
            }
            LannotoAggregateException.Throw(exceptionList);
        }
    }
}
