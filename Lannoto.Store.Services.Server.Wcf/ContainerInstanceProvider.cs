using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Castle.MicroKernel;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// Resolves a session's service instance from the container, and releases it when the session
	/// ends.
	/// </summary>
	public sealed class ContainerInstanceProvider : IInstanceProvider
	{
		private readonly IKernel kernel;
		private readonly Type serviceType;

		public ContainerInstanceProvider(IKernel kernel, Type serviceType)
		{
			this.kernel = kernel;
			this.serviceType = serviceType;
		}

		public object GetInstance(InstanceContext instanceContext)
		{
			return kernel.Resolve(serviceType);
		}

		public object GetInstance(InstanceContext instanceContext, Message message)
		{
			return GetInstance(instanceContext);
		}

		public void ReleaseInstance(InstanceContext instanceContext, object instance)
		{
			kernel.ReleaseComponent(instance);
		}
	}
}
