/*
 * Starts a bus transfer, accepts the TcpClient for it, and ends the transfer.
 */
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using System.Net.Sockets;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Controllers
{
  public interface IBusTransferOperationController
  {
    StartBusTransferResponse StartBusTransfer();


    void SetBusTcpClient(TcpClient tcpClient);


    void EndBusTransfer();
  }
}
