using System;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers.MiscellaneousControllers
{
    
	/// <summary>
	/// Migrate controller.
	/// </summary>
	public class MigrateController : BaseOperationController
	{
		/// <summary>
		/// Set at the start of DoWork and read by FinalizeResult, so durations are measured from
		/// the point after the abort check and region start.
		/// </summary>
		private DateTime startTime;

		/// <summary>
		/// Constructs the new Migrate controller.
		/// </summary>
		/// <param name="job">Job associated with this oepration.</param>
		/// <param name="providerFactory">Common provider factory.</param>
		/// <param name="remote">True if the controller is operating remotely.</param>
		/// <param name="logger">Logger object for controller to use.</param>
		public MigrateController(Job job, IProviderFactory providerFactory, bool remote, ILogProvider logger)
			: base(job, providerFactory, logger, remote)
		{
		}

		private BaseOperationResult FinalizeResult(BaseResult jobResult,
			ErrorMessage errorMessage = null)
		{
			var result = new BaseOperationResult();
			DateTime endTime = DateTime.Now;
			result.TimeEnded = endTime;
			// Whole seconds, truncated: a run of 2.9 seconds is stored as 2.
			result.ActiveDuration = (long)(endTime.Subtract(startTime).TotalSeconds);
			// No pause is tracked here, so total duration is taken to be the same as active
			// duration.
			result.TotalDuration = result.ActiveDuration;
			result.JobResult = jobResult;

			if (errorMessage != null)
			{
				AddErrorMessage(errorMessage);
			}

			return result;
		}

		/// <summary>
		/// Runs the migration operation.
		/// </summary>
		/// <returns>The result of the operation.</returns>
		protected override BaseOperationResult DoWork()
		{
			SetProgressObject(new BaseProgressObject(), false);
			// An empty error message is added before any work runs, so one is present even on
			// success.
			AddErrorMessage(new ErrorMessage());

			CheckControllerAbort();
			Logger.StartRegion(Logger.GetTypeMethodLabel(
				GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Migrate Controller");
			startTime = DateTime.Now;

			try
			{
				// The migration body is empty, so this path always reports success.
				return FinalizeResult(BaseResult.Success);
			}
			catch (Exception ex)
			{
				// The failure is wrapped under a fixed resource key, and the original exception is
				// kept as the inner exception.
				ErrorMessage errorMessage = new ErrorMessage();
				errorMessage.BuildFromException(
						 DateTime.Now, 
						 new Exception("ALTERR_MIGRATECONTROLLER_001", ex));
				return FinalizeResult(BaseResult.Failed, errorMessage);
			}
			finally
			{
				Logger.EndRegion(Logger.GetTypeMethodLabel(
					GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Migrate Controller");
			}
		}

	}
}
