/*
 * Creates units of work of type T, which are read-only unless readOnly is passed as false. T is
 * covariant, so a context of a derived type can be used where a base type is expected.
 */
using System;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IContext<out T>: IDisposable
    {
        T CreateUnitOfWork(bool readOnly = true);
    }
}
