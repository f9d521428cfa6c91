namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System.Collections.Generic;
   using Data;
   using Data.Api;
   using Data.Manager;

   /// <summary>
   /// Endpoint agent signaler
   /// </summary>
   public interface ISignalerAgent
   {
      /// <summary>
      /// On activity callback
      /// </summary>
      /// <param name="jobs">Job list</param>
      void OnActivity(List<JobProgress> jobs);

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
      /// On EPM connection state update
      /// </summary>
      /// <param name="epmConnectionState">The EPM connection state details</param>
      void OnEpmConnectionStateUpdate(EpmConnectionState epmConnectionState);

      /// <summary>
      /// Passes a notification to the agent side, alongside the activity, session,
      /// start-from-scratch and EPM connection state callbacks on this signaler.
      /// </summary>
      void OnNotification(NotificationDetailsBrief notificationDetails);
   }
}
