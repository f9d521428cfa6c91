namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System;
   using System.Collections.Generic;
   using Data;
   using WindowsAgent.Providers.Common.Contracts.Data;

   /// <summary>
   /// Store for job results and operation history. AddResultEntry records a finished job together
   /// with its endpoint, entity, operation type, the backup location used, and whether it was
   /// scheduled or started by hand. GetUnsyncedOperationHistory returns the entries still waiting
   /// to be synced, and UpdateSyncedResults marks the given entries as synced, so entries passed
   /// there should come from a completed sync. The paged queries return an OperationHistoryPaged
   /// built from a page size and a page index.
   /// </summary>
   public interface IResultStore
   {
      /// <summary>
      ///  Opens the config database
      /// </summary>
      void Open();

      /// <summary>
      /// Adds an operation history list item to the selected db
      /// </summary>
      /// <param name="operationHistoryList">The item list to add</param>
      void AddOperationHistoryList(List<OperationHistory> operationHistoryList);

      /// <summary>
      /// Add result result to the DB
      /// </summary>
      /// <param name="result">The result list to add</param>
      /// <param name="scheduled">Indicates if the backup was scheduled by the system or if the user triggered it manually.</param>
      /// <param name="endpointId">The endpoint for which the result should be added</param>
      /// <param name="entityId">The entity id</param>
      /// <param name="jobOperationType">The type of job done</param>
      /// <param name="backupLocation">The backup location configuration that was used for the backup operation</param>
      void AddResultEntry(ResultEntry result, bool scheduled, string endpointId, string entityId, JobOperationTypes jobOperationType, BaseLocation backupLocation);

      /// <summary>
      /// Get result entry based on a job ID that was saved against it
      /// </summary>
      /// <param name="jobId">The job id to search for</param>
      /// <returns>The result of the query</returns>
      ResultEntry GetResultEntryByJobId(string jobId);

      /// <summary>
      /// Return all results in the database
      /// </summary>
      /// <returns>The result of the query</returns>
      List<ResultEntry> GetAllResultEntries();


      /// <summary>
      /// Get latest x number of results
      /// </summary>
      /// <param name="number">The number of entries to return</param>
      /// <param name="jobOperationType">Job operation type</param>
      /// <returns>A list of result entries</returns>
      List<ResultEntry> GetLatestResultEntries(int number, JobOperationTypes jobOperationType);

      /// <summary>
      /// Returns list of result entries which need to be synced from the local epm db 
      /// </summary>
      /// <returns>A list of operation histories</returns>
      List<OperationHistory> GetUnsyncedOperationHistory();

      /// <summary>
      /// Get latest backup details
      /// </summary>
      /// <returns>The backup related result entry</returns>
      BackupResultEntry GetLatestScheduledBackup();

      /// <summary>
      /// Query operation history based on job id
      /// </summary>
      /// <param name="jobId">The job id to search for</param>
      /// <returns>Operation history list</returns>
      OperationHistory GetOperationHistoryByJobId(string jobId);

      /// <summary>
      /// Get retained backup versions
      /// </summary>
      /// <param name="pageSize">Number of elements per page</param>
      /// <param name="page">Page index</param>
      /// <returns>Operation history elements</returns>
      OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page);


      /// <summary>
      /// Get operation history based on given filters. 
      /// </summary>
      /// <param name="jobOperationType">Job operation types</param>
      /// <param name="endpointId">The endpoint id</param>
      /// <param name="fromDate">From date</param>
      /// <param name="toDate">To date</param>
      /// <param name="resultType">The result types</param>
      /// <param name="sortingColumns">Sorting</param>
      /// <param name="pageSize">Page size</param>
      /// <param name="pageIndex">Page index</param>
      /// <returns>Paged list and total count</returns>
      OperationHistoryPaged GetOperationHistory(
         JobOperationTypes jobOperationType,
         string endpointId,
         DateTime? fromDate,
         DateTime? toDate,
         List<ResultType> resultType,
         List<ColumnSorting> sortingColumns,
         int pageSize,
         int pageIndex);

      /// <summary>
      /// Get the latest result for end point
      /// </summary>
      /// <param name="endpointId">The end point id</param>
      /// <param name="jobOperationType">Job operation type</param>
      /// <returns>The latest result for a single end point</returns>
      OperationHistory GetLatestResult(string endpointId, JobOperationTypes jobOperationType);

      /// <summary>
      /// Get latest successful result for end point
      /// </summary>
      /// <param name="endpointId">The end point id</param>
      /// <param name="jobOperationType">Job operation type</param>
      /// <returns>Returns successful results</returns>
      OperationHistory GetLatestSuccessfulResult(string endpointId, JobOperationTypes jobOperationType);

      /// <summary>
      /// Mark the given operation history entries as synced
      /// </summary>
      /// <param name="operationHistoryList">The synced operation history entries</param>
      void UpdateSyncedResults(List<OperationHistory> operationHistoryList);

      /// <summary>
      /// Update result and result entry that have been deleted
      /// </summary>
      /// <param name="versionsToDelete">Backup version fo delete</param>
      void UpdateDeletedResultEntriesByRetention(VersionsToDelete versionsToDelete);

      /// <summary>
      /// Move results and policy to StartFromScratch folder. 
      /// </summary>
      void SetBackupResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocation, string realmId);

      /// <summary>
      /// Check if the primary backup location is available for this endpoint
      /// </summary>
      /// <param name="realmId">The realm id of the endpoint</param>
      /// <returns>true is it's available, false otherwise</returns>
      bool IsPrimaryBackupAvailable(Guid realmId);
   }
}
