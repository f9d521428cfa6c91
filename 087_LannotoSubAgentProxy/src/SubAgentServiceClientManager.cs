/*
 * Builds WCF channel factories that let a client reach the sub-agent service over net.tcp, and
 * closes them again. GetChannelFactory picks one of five timeout sets from the connection details,
 * applies message security and size quotas matching the server binding in SubAgentServiceManager,
 * and attaches user-name credentials plus a client certificate. That certificate is generated once
 * and cached in a static field shared by every factory. SafelyDisposeChannelFactory is the
 * counterpart run after use. It swallows any exception and reports success through its out flag.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Base.Security;
using Lannoto.SubAgent.Interface;

namespace Lannoto.SubAgent.Proxy

{
  /// <summary>
  /// Static helper class definition
  /// </summary>
  public static class SubAgentServiceClientManager
  {
    /// <summary>
    /// Cached client certificate, null until Certificate is first read.
    /// </summary>
    private static X509Certificate2 _certificate;

    public static X509Certificate2 Certificate
    {
      get
      {
        // Generated on the first read only; later reads return the same instance.
        if (_certificate == null)
            _certificate = CertificateGenerator.GenerateCertificate("LannotoSubAgentClientCert");
        return _certificate;
      }
    }


    /// <summary>
    /// </summary>
    public static ChannelFactory<ISubAgentService> GetChannelFactory(SubAgentServiceConnectionDetails connectionManager, SubAgentServiceTimeoutType timeoutType = SubAgentServiceTimeoutType.Short)
    {
      // Message security and user-name credentials must agree with the binding BuildService
      // creates, or the channel fails to open.
      NetTcpBinding myBinding = new NetTcpBinding(SecurityMode.Message);

      // Copies all four timeouts from the chosen set; with default details, Medium gives 30 s open
      // and close and 5 min send and receive. Custom, and any value outside the enum, reach the
      // default branch.
      switch (timeoutType)
      {
        case SubAgentServiceTimeoutType.Short:
          myBinding.OpenTimeout = connectionManager.ShortTimeouts.OpenTimeout;
          myBinding.CloseTimeout = connectionManager.ShortTimeouts.CloseTimeout;
          myBinding.SendTimeout = connectionManager.ShortTimeouts.SendTimeout;
          myBinding.ReceiveTimeout = connectionManager.ShortTimeouts.ReceiveTimeout;
          break;
        case SubAgentServiceTimeoutType.Medium:
          myBinding.OpenTimeout = connectionManager.MediumTimeouts.OpenTimeout;
          myBinding.CloseTimeout = connectionManager.MediumTimeouts.CloseTimeout;
          myBinding.SendTimeout = connectionManager.MediumTimeouts.SendTimeout;
          myBinding.ReceiveTimeout = connectionManager.MediumTimeouts.ReceiveTimeout;
          break;
        case SubAgentServiceTimeoutType.Long:
          myBinding.OpenTimeout = connectionManager.LongTimeouts.OpenTimeout;
          myBinding.CloseTimeout = connectionManager.LongTimeouts.CloseTimeout;
          myBinding.SendTimeout = connectionManager.LongTimeouts.SendTimeout;
          myBinding.ReceiveTimeout = connectionManager.LongTimeouts.ReceiveTimeout;
          break;
        case SubAgentServiceTimeoutType.Infinite:
          myBinding.OpenTimeout = connectionManager.InfiniteTimeouts.OpenTimeout;
          myBinding.CloseTimeout = connectionManager.InfiniteTimeouts.CloseTimeout;
          myBinding.SendTimeout = connectionManager.InfiniteTimeouts.SendTimeout;
          myBinding.ReceiveTimeout = connectionManager.InfiniteTimeouts.ReceiveTimeout;
          break;
        default:  //SubAgentServiceTimeoutType.Custom
          myBinding.OpenTimeout = connectionManager.CustomTimeouts.OpenTimeout;
          myBinding.CloseTimeout = connectionManager.CustomTimeouts.CloseTimeout;
          myBinding.SendTimeout = connectionManager.CustomTimeouts.SendTimeout;
          myBinding.ReceiveTimeout = connectionManager.CustomTimeouts.ReceiveTimeout;
          break;
      }


      // The server checks these user-name credentials through UserNamePassValidator.
      myBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
      // Same size and reader quota values as the server binding in BuildService; a larger incoming
      // message is rejected by WCF.
      myBinding.MaxReceivedMessageSize = 20971520;
      myBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
      myBinding.ReaderQuotas.MaxArrayLength = 2097152;


      Uri subAgentServiceUri = new Uri($"net.tcp://{connectionManager.ServerAddress}:{connectionManager.ServerPort}/{connectionManager.ServerWcfChannelName}");
      // The expected DNS identity equals the name BuildService gives the server certificate it
      // generates.
      var tcpEndpoint1 = new EndpointAddress(subAgentServiceUri, EndpointIdentity.CreateDnsIdentity("LannotoSubAgentServerCert"));

      ChannelFactory<ISubAgentService> tcpFactory = new ChannelFactory<ISubAgentService>(myBinding, tcpEndpoint1);

      // Raises the object graph limit for each operation using the data contract serializer;
      // operations without that behavior are left unchanged.
      foreach (OperationDescription op in tcpFactory.Endpoint.Contract.Operations)
      {
        var dataContractSerializerOperationBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
        if (dataContractSerializerOperationBehavior != null)
        {
          dataContractSerializerOperationBehavior.MaxItemsInObjectGraph = 655360;
        }
      }

      // Username and password come straight from the connection details and are checked by
      // UserNamePassValidator on the server.
      tcpFactory.Credentials.UserName.UserName = connectionManager.Username;
      tcpFactory.Credentials.UserName.Password = connectionManager.Password;
      // Every factory shares the single cached certificate.
      tcpFactory.Credentials.ClientCertificate.Certificate = Certificate;
      tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
      tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

      return tcpFactory;
    }

    /// <summary>
    /// </summary>
    public static void SafelyDisposeChannelFactory(ChannelFactory<ISubAgentService> tcpFactory, out bool disposedCorrectly)
    {
      // Stays false for a null factory or when Close or Dispose throws; ProxyHelper can pass null
      // here if GetChannelFactory failed.
      disposedCorrectly = false;
      try
      {
        if (tcpFactory != null)
        {
          // Close runs before Dispose; an exception from either is caught below and leaves the
          // flag false.
          tcpFactory.Close();
          ((IDisposable) tcpFactory).Dispose();
          tcpFactory = null;
          disposedCorrectly = true;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// </summary>
    public enum SubAgentServiceTimeoutType
    {
      /// <summary>
      /// Selects which timeout set GetChannelFactory copies; its default argument is Short.
      /// </summary>
      Short,
      Medium,
      Long,
      Infinite,
      Custom
    }
  }
}
