/*
 * Pairs one operation's OperationData with a wrapped core component and ties their lifetime to a
 * single Dispose call, which disposes only the wrapper and not the OperationData. The generic form
 * exposes the core through the wrapper. The sealed non-generic subclass fixes the core type to
 * OperationServiceCore, and OperationManager uses that subclass as its term type. Rendering writes
 * only the OperationData.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Services.Server.Operations
{

    public class OpServiceTermData<TCore> :
        IRenderableAsProperties,
        IDisposable
    {
        public readonly OperationData OperationData;
        public readonly IComponentWrapper<TCore> CoreWrapper;
        public TCore Core
        {
            get
            {
                return CoreWrapper.Component;
            }
        }

        public OpServiceTermData(
            OperationData operationData,
            IComponentWrapper<TCore> coreWrapper
            )
        {
            // operationData is checked for null, but coreWrapper is not checked, so Core and
            // Dispose depend on the caller passing a real wrapper.
            this.OperationData = operationData ?? throw new ArgumentNullException(nameof(operationData));
            CoreWrapper = coreWrapper;
        }

        public void Dispose()
        {
            CoreWrapper.Dispose();
        }

        public void RenderTo(
            IDictionary<string, object> props
            )
        {
            props[nameof(OperationData)] = OperationData;
        }
    }

    public sealed class OpServiceTermData :
        OpServiceTermData<OperationServiceCore>
    {
        public OpServiceTermData(
            OperationData operationData,
            IComponentWrapper<OperationServiceCore> coreWrapper
            ) : base(
                operationData,
                coreWrapper
                )
        {
        }
    }
}
