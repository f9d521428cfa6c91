/*
 * Declares storage and querying of error messages. Besides direct filtered reads, it offers a
 * token-based query. BeginErrorMessageQuery returns a string token that the paged, per-job and
 * per-id reads take. IsQueryTokenValid checks that token, and EndErrorMessageQuery ends the query.
 */
using WelleRix.Contracts.Dto.History;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
    public interface IErrorRepositoryProvider
    {
        int CountAll();

        IEnumerable<ErrorMessage> Get(ErrorHistoryQueryParameters parameters,
            out int totalRecordsDisplay);

        /// <summary>
        /// Two types named OperationHistoryFilter are in scope, so this overload and GetProper
        /// spell them out with global:: to tell the Dto one apart from the Data one.
        /// </summary>
        global::WelleRix.Contracts.Dto.History.ErrorHistoryResult Get(global::WelleRix.Contracts.Dto.History.OperationHistoryFilter filter);

        List<ErrorMessage> GetProper(global::Lannoto.Contracts.Data.History.OperationHistoryFilter filter, out int totalRecords);

        string InsertErrorMessage(ErrorMessage errorMessage);

        void InsertErrorMessages(IEnumerable<ErrorMessage> errorMessages, Action<ErrorMessage> action = null);

        void UpdateErrorMessageWithoutItems(ErrorMessage errorMessage);

        string BeginErrorMessageQuery(DateTime? from = null, DateTime? to = null,
            IEnumerable<string> vmGuids = null);

        /// <summary>
        /// Both paged reads report through moreErrorsAvailable whether items remain, and maxItems
        /// defaults to int.MaxValue, which sets no practical cap.
        /// </summary>
        List<ErrorMessage> GetNewErrorMessages(string queryGuid, out bool moreErrorsAvailable, int maxItems = int.MaxValue);

        List<ErrorMessage> GetNextErrorMessages(string queryGuid, out bool moreErrorsAvailable, int maxItems = int.MaxValue);

        string GetJobIdFromErrorId(string queryGuid, string id);

        List<ErrorMessage> GetErrorMessagesForJobs(string queryGuid, IEnumerable<string> jobIds);

        List<ErrorMessage> GetFullErrorMessagesForJobs(string queryGuid, IEnumerable<string> jobIds);

        List<ErrorMessage> GetErrorMessages(string queryGuid, IEnumerable<string> errorIds);

        List<ErrorMessage> GetFullErrorMessages(string queryGuid, IEnumerable<string> errorIds);

        void EndErrorMessageQuery(string queryGuid);

        bool IsQueryTokenValid(string queryGuid);

        bool ErrorMessageExist(string guid);

        void CleanupOldJobErrors(List<string> jobIds);
    }
}
