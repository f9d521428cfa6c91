namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System.Collections.Generic;
   using System.ServiceModel;
   using Data;
   using Data.Api.Epm;
   using Data.Results;

   /// <summary>
   /// This is the interface that exposes to agents
   /// </summary>
   [ServiceContract(CallbackContract = typeof(IAgentCallback), SessionMode = SessionMode.Required)]
   public interface IEndpointManagerService
   {
      /// <summary>
      /// Send heartbeat from the client/agent side to the 
      /// </summary>
      [OperationContract(IsOneWay = true, IsInitiating = false)]
      void SendHeartbeat();

      /// <summary>
      /// Update job progress
      /// </summary>
      /// <param name="jobProgress">The job details</param>
      [OperationContract(IsOneWay = true, IsInitiating = false)]
      void UpdateProgress(JobProgress jobProgress);

      /// <summary>
      /// Send a notification about the endpoint settings synchronization with EPM
      /// </summary>
      /// <param name="success">True if success</param>
      /// <param name="resetId">True if the id needs to be reset</param>
      [OperationContract(IsOneWay = true, IsInitiating = false)]
      void SettingsLoadedNotification(bool success, bool resetId = false);

      /// <summary>
      /// Discover the endpoint manager by forwarding an endpoint (client) id
      /// </summary>
      /// <param name="endpointDiscoveryDetails">The endpoint (client) discovery information details</param>
      /// <returns>The service return result</returns>
      [OperationContract(IsInitiating = true)]
      ServiceReturnResult<int> Discover(EndpointDiscoveryInfo endpointDiscoveryDetails);

      /// <summary>
      /// Authenticate with the server and obtain an access key token
      /// </summary>
      /// <returns>The service return result</returns>
      [OperationContract(IsInitiating = false)]
      ServiceReturnResult<AgentContext> Authenticate();

      /// <summary>
      /// Sync Operation History
      /// </summary>
      /// <param name="agentContext">The agent context acquired in the authentication step</param>
      /// <param name="operationHistoryList">Operation history item</param>
      /// <returns>Operation result</returns>
      [OperationContract(IsInitiating = false)]
      ServiceReturnResult SyncOperationHistory(AgentContext agentContext, List<OperationHistory> operationHistoryList);

      /// <summary>
      /// Test endpoint manager connection
      /// </summary>
      /// <param name="testEpmConnInfo">Test information</param>
      /// <returns>Endpoint manager version or failure reason</returns>
      [OperationContract(IsInitiating = true)]
      ServiceReturnResult<TestEpmConnResult> TestEpmConnection(TestEpmConnInfo testEpmConnInfo);

      /// <summary>
      /// Sent from the client when the client has finished connecting to the EPM
      /// </summary>
      [OperationContract(IsInitiating = false)]
      void FinishedConnectToManager();
   }
}
