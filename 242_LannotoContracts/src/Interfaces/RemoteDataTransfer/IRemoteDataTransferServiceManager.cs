/*
 * Starts a WCF ServiceHost for data transfer, with caps on concurrent sessions, calls and
 * instances plus connection details. One overload takes a handler type, and the other hosts a
 * given singleton object.
 */
using System;
using System.ServiceModel;

using Lannoto.Contracts.Data.RemoteDataTransfer;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    public interface IRemoteDataTransferServiceManager
    {
        ServiceHost InitiateService(Type HandlerClass, int maxConcurrentSessions, int maxConcurrentCalls, int maxConcurrentInstances, RemoteDataTransferConnectionDetails connectionDetails);
        ServiceHost InitiateService(Object SingletonInstance, int maxConcurrentSessions, int maxConcurrentCalls, int maxConcurrentInstances, RemoteDataTransferConnectionDetails connectionDetails);
    }
}
