using System;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// A unit of work: SaveChanges commits it; disposing it unsaved rolls it back.
    /// </summary>
    public interface IBaseUow : IDisposable
    {
        void SaveChanges();
    }
}
