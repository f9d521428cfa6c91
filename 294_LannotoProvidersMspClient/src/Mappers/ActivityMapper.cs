/*
 * Converts controller progress containers into activity DTOs. ProgressContainer walks the input
 * list, copies each container's flags, maps its status and job through OperationMapper, and hands
 * the progress object to Progress, which copies every progress field one to one. Any container
 * whose mapping throws is dropped silently, so the result can be shorter than the input.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using WelleRix.Contracts.Dto.Activity;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;

namespace Lannoto.Providers.MspClient.Mappers
{
	public static class ActivityMapper
	{
		public static List<ActivityContainer> ProgressContainer(List<ProgressContainer> progressContainers)
		{
			// A null list yields null, not an empty list.
			if (progressContainers == null) return null;

			var mappedProgressContainers = new List<ActivityContainer>();

			foreach (var progressContainer in progressContainers)
			{
				try
				{
					// Status is cast to the shared-contracts enum before it is mapped; an
					// exception from any property read or mapper call here skips only this
					// container.
					var activityContainer = new ActivityContainer
					{
						HideFromUi = progressContainer.HideFromUi,
						SnapShotTaken = progressContainer.SnapShotTaken,
						Status = OperationMapper.MapOperationControllerStatus((Vmb.SharedContracts.Data.Controllers.OperationControllerStatus)progressContainer.Status),
						Progress = Progress(progressContainer.Progress),
						Job = OperationMapper.MapSlimJob(progressContainer.Job)
					};

					mappedProgressContainers.Add(activityContainer);
				}
				catch
				{
					// No-op to avoid errors where progressContainer is NULL and the mapper crashes
				}
			}

			return mappedProgressContainers;
		}

		public static ActivityProgress Progress(BaseProgressObject progress)
		{
			// A container with no progress object still maps, with a null Progress.
			if (progress == null)
			{
				return null;
			}

			return new ActivityProgress
			{
				AllowAbort = progress.AllowAbort,
				AllowPause = progress.AllowPause,
				BytesPerSecond = progress.BytesPerSecond,
				Current = progress.Current,
				CurrentFilePath = progress.CurrentFilePath,
				CurrentOperationCode = progress.CurrentOperationCode,
				CurrentStep = progress.CurrentStep,
				CurrentSubOperationCode = progress.CurrentSubOperationCode,
				CurrentlyPaused = progress.CurrentlyPaused,
				FileCurrent = progress.FileCurrent,
				FileTotal = progress.FileTotal,
				GroupProgress = progress.GroupProgress,
				ShowMarquee = progress.ShowMarquee,
				ShowingCurrentInBytes = progress.ShowingCurrentInBytes,
				Total = progress.Total,
				TotalSteps = progress.TotalSteps,
				Visible = progress.Visible
			};
		}
	}
}
