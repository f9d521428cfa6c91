namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using Data;
   using Data.Api;
   using Data.Cloud;
   using Data.Licensing;
   using WindowsAgent.Contracts.Data;

   /// <summary>
   /// Endpoint manager signaler
   /// </summary>
   public interface ISignalerManager
   {
      /// <summary>
      /// On license update callback
      /// </summary>
      /// <param name="license">Updated license</param>
      void OnLicenseUpdate(LicenseInformation license);

      /// <summary>
      /// On session update
      /// </summary>
      /// <param name="userSession">New user session</param>
      void OnSessionUpdate(UserSessionBrief userSession);

      /// <summary>
      /// On start from scratch
      /// </summary>
      /// <param name="sfsEventArgs">Start from scratch information</param>
      void OnStartFromScratch(SfsEventArgs sfsEventArgs);

      /// <summary>
      /// On endpoint counts
      /// </summary>
      /// <param name="endpointCounts">The endpoint counts</param>
      void OnEndpointCounts(EndpointCounts endpointCounts);

      /// <summary>
      /// On Activity
      /// </summary>
      /// <param name="endpointId">The endpoint id</param>
      /// <param name="jobProgress">The progress details</param>
      void OnActivity(string endpointId, JobProgress jobProgress);

      /// <summary>
      /// Passes a notification to the manager side, alongside the license, session,
      /// start-from-scratch, endpoint count, activity and CMC connection state callbacks on this
      /// signaler.
      /// </summary>
      void OnNotification(NotificationDetailsBrief notificationDetails);

      /// <summary>
      /// On Cmc connection state update
      /// </summary>
      /// <param name="cmcConnectionState">The Cmc connection state</param>
      void OnCmcConnectionStateUpdate(CmcConnectionState cmcConnectionState);
   }
}
