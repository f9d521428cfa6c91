using System;
using System.Data;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// A store's connection: hands out units of work and commands that run on it, inside the
    /// open writing unit's transaction where there is one.
    /// </summary>
    public interface IBaseContext<TUow> : IDisposable
    {
        TUow CreateUnitOfWork(bool readOnly = true);

        IDbCommand CreateCommand();
    }
}
