using System;
using System.Reflection;
using Castle.DynamicProxy;

namespace Snapshot.Tests
{
    /// <summary>
    /// An interface whose calls go to one function (the method called and its arguments); calls
    /// the function leaves unanswered (null) give the return type's default.
    /// </summary>
    internal static class Stub
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public static T Of<T>(Func<MethodInfo, object[], object> answer) where T : class
        {
            return Generator.CreateInterfaceProxyWithoutTarget<T>(new Answering(answer));
        }

        private class Answering : IInterceptor
        {
            private readonly Func<MethodInfo, object[], object> answer;

            public Answering(Func<MethodInfo, object[], object> answer)
            {
                this.answer = answer;
            }

            public void Intercept(IInvocation invocation)
            {
                var value = answer(invocation.Method, invocation.Arguments);
                var type = invocation.Method.ReturnType;
                invocation.ReturnValue = value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
            }
        }
    }
}
