/*
 * Exception thrown when a new operation clashes with one already running, either by ID or by
 * realm.
 */
using System;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Services.Server.Operations
{
    public class ConflictingOperationException : Exception
    {
        public ConflictingOperationException(string message) : base(message) { }
    }
}
