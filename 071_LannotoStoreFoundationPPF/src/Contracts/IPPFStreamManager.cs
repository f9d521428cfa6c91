/*
 * Contract for setting up a stream under an integer id, running actions or functions against it,
 * then releasing it.
 */
using System;
using System.IO;

namespace Lannoto.Store.Foundation.PPF.Contracts
{
    public interface IPPFStreamManager
    {
        /// <summary>
        /// Takes the file mode, access and whether the stream expands on write for the given id.
        /// </summary>
        void Init(int ppfId, FileMode fileMode, FileAccess fileAccess, bool expandOnWrite);
        void Do(int ppfId, Action<Stream> action);
        T Do<T>(int ppfId, Func<Stream, T> func);
        void ReleasePPFStream(int ppfId);
    }
}
