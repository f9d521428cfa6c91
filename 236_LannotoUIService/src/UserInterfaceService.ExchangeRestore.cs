/*
 * Forwards the web UI's Exchange item-level restore requests to the agent service and turns each
 * agent result into a SimpleResponse, mostly carrying a JSON payload. Every method opens a
 * connection through proxy.OpenConnection. Its callback casts the proxy to
 * IAgentExchangeItemLevelRestore, calls the agent with the session token, the connected host and
 * the Exchange session token, and stores the result in a captured local that is read after the
 * call returns. Shared session state links the calls: ExchangeDisposing is set by ResetExchange
 * and makes most other methods fail at once while it is set. ExchangeLevelRestoreExtracting is
 * raised by ExchangeExtract and lowered by the reset and cancel calls. ExchangeSubNodes caches
 * folder nodes from GetExchangeSubFolders so that later path-style tree ids can be resolved.
 */
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using Lannoto.UI.Service.Helpers;
using Lannoto.Contracts.Data;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace Lannoto.UI.Service
{
	public partial class UserInterfaceService : IUserInterfaceService
	{
		/// <summary>
		/// Returns one page of email previews plus pager state for the UI; folderSubCount is the
		/// caller's total item count for the folder and drives the pager decisions below.
		/// </summary>
		public SimpleResponse GetExchangeItemPage(int page, int amount, int folderSubCount)
		{
			try
			{

				// While ResetExchange is tearing the Exchange session down, fail fast instead of
				// querying the agent.
				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				Lannoto.Agent.Interface.Data.ExchangeResult<System.Collections.Generic.List<Contracts.Data.FileLevelRestore.ExchangePreview>> retrievePreviewItemsResult = null;
				List<Contracts.Data.FileLevelRestore.ExchangePreview> exchangePreviewList = new List<Contracts.Data.FileLevelRestore.ExchangePreview>();

				var resultDto = new ExchangePagerResult();

				// Page 0 is treated as the first page, so both 0 and 1 ask for offset 0.
				if (page == 0)
					page = 1;

				// Zero-based offset of the first item on the page, e.g. page 3 with amount 20
				// gives startCount 40 and StartItemNumber 41.
				int startCount = amount * (page - 1);
				resultDto.StartItemNumber = startCount + 1;

				// An offset beyond the total means there is nothing to fetch: e.g. folderSubCount
				// 35 with startCount 40 returns an empty, disabled last page without calling the
				// agent. An offset equal to the total still goes to the agent.
				if(startCount > folderSubCount)
				{
					resultDto.PagerStatus = PagerStatus.Disabled;
					resultDto.LastPage = page;
					resultDto.Emails = new List<ExchangeEmailPreviewBrief>();
					return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resultDto));
				}

				// If the callback never assigns the result, reading it below throws, and the catch
				// returns the generic failure.
				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						// The agent is asked for amount items starting at the zero-based offset.
						retrievePreviewItemsResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeRetrievePreviewItems(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, startCount, amount, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (retrievePreviewItemsResult.ReturnResult == AgentServiceReturnResult.NoError)
				{
					exchangePreviewList = retrievePreviewItemsResult.Result;
					resultDto.StartItemNumber = startCount + 1;
					// The end number counts the items actually returned, e.g. startCount 40 plus
					// 10 returned gives 50.
					resultDto.EndItemNumber = ((page - 1) * amount) + exchangePreviewList.Count; ;

					// Reaching or passing the total marks the last page, e.g. folderSubCount 50
					// with end 50 gives Disabled and LastPage 3.
					if(startCount <= folderSubCount && resultDto.EndItemNumber >= folderSubCount)
					{
						resultDto.PagerStatus = PagerStatus.Disabled;
						resultDto.LastPage = page;
					} else if(amount > resultDto.EndItemNumber - startCount)
					{
						resultDto.PagerStatus = PagerStatus.Enabled;
					} else
					{
						// A full page that is still short of the total keeps the default pager
						// state.
						resultDto.PagerStatus = PagerStatus.Default;
					}
					resultDto.Emails = ExchangeItemLevelRestoreMapper.MapEmailList(exchangePreviewList);

					return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resultDto));
				}

				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Failed to retreive exchange emails.");
				// The agent's own return result is passed through so the UI can tell agent
				// failures apart from exceptions.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_321", retrievePreviewItemsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_322", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Builds tree-view nodes for the child folders of one Exchange folder, and caches each
		/// child so that path-style ids can be resolved on later calls.
		/// </summary>
		public IEnumerable<Contracts.Data.DriveManagement.Rest.TreeviewNode> GetExchangeSubFolders(string treeId, string currentPath)
		{
			try
			{
				// Ids starting with "$$" carry the encoded item id themselves; any other id is a
				// backslash path into the session cache.
				var flatId = treeId.StartsWith("$$");

				// For a path such as "\\a\\b\\", the last non-empty segment "b" keys the cache. A
				// missing key or an id with no non-empty segment throws, and the catch turns that
				// into an empty list.
				Contracts.Data.FileLevelRestore.ExchangeItemID exchangeItemId = flatId 
					? ExchangeItemLevelRestoreMapper.MapTreeId(treeId) 
					: Session.Instance.ExchangeSubNodes[treeId.Split('\\').Last(x => x != "")].ItemID;

				ExchangeResult<List<Contracts.Data.FileLevelRestore.ExchangeTreeNode>> subFolderResult = null;
				var exchangeTreeNodes = new List<Contracts.Data.FileLevelRestore.ExchangeTreeNode>();

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						subFolderResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeGetSubFolders(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, exchangeItemId, Session.Instance.ExchangeSessionToken);
						return;
					});

				var list = new List<Contracts.Data.DriveManagement.Rest.TreeviewNode>();

				// An agent failure yields an empty list rather than an error, so the tree simply
				// shows no children.
				if (subFolderResult.ReturnResult != AgentServiceReturnResult.NoError)
					return list;

				exchangeTreeNodes = subFolderResult.Result;
				foreach (var node in exchangeTreeNodes)
				{
					// Only the first node seen for an id is kept; later results with the same id
					// do not replace the cached entry.
					if (!Session.Instance.ExchangeSubNodes.ContainsKey(node.ItemID.Id))
						Session.Instance.ExchangeSubNodes.Add(node.ItemID.Id, node);

					// The icon shows a filled folder and the label appends the count only when
					// Count is above zero, e.g. "Inbox (12)".
					list.Add(new Contracts.Data.DriveManagement.Rest.TreeviewNode
					{
						children = node.Expandable,
						icon = node.Count > 0 ? "fa fa-folder" : "fa fa-folder-o",
						id = ExchangeItemLevelRestoreMapper.MapTreeId(node.ItemID),
						path = flatId ? exchangeItemId.ParentId + '\\' + exchangeItemId.Id + "\\" + node.ItemID.Id + "\\" : currentPath + node.ItemID.Id + "\\",
						text = node.Name + (node.Count > 0 ? " (" + node.Count + ")" : ""),
						type = "folder"
					});
				}

				return list;
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return new List<Contracts.Data.DriveManagement.Rest.TreeviewNode>();
			}
		}

		/// <summary>
		/// Queues the chosen items and folders on the agent for later extraction.
		/// </summary>
		public SimpleResponse BatchRulesetItems(List<ExchangeItemIdBrief> rulesetBatch)
		{
			try
			{
				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				var exchangeItemIds = new List<Contracts.Data.FileLevelRestore.ExchangeItemID>();

				// A null batch throws here and ends in the generic failure; an empty batch sends
				// an empty list to the agent.
				foreach(var item in rulesetBatch)
				{
					// Entries with neither ParentId nor Types are folder tree ids and are decoded
					// from Id alone; all other entries are mapped as full item ids.
					if (item.ParentId == null && item.Types == null)
						exchangeItemIds.Add(ExchangeItemLevelRestoreMapper.MapTreeId(item.Id));
					else
						exchangeItemIds.Add(ExchangeItemLevelRestoreMapper.MapId(item));
				}

				AgentServiceReturn exchangeQueueExtractItemResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						exchangeQueueExtractItemResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeQueueExtractItems(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, exchangeItemIds, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (exchangeQueueExtractItemResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_323", exchangeQueueExtractItemResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
				}

				// The success payload is the JSON form of an empty string.
				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(string.Empty));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_324", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Starts extracting the queued items to destination and returns the agent's boolean
		/// result.
		/// </summary>
		public SimpleResponse ExchangeExtract(string destination)
		{
			try
			{

				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_254", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				ExchangeResult<bool> extractResult = null;
				var success = false;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						extractResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeExtract(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, destination, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (extractResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_255", extractResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: extractResult);
				}

				success = extractResult.Result;

				// The extracting flag is raised whenever the agent call succeeds, even if the
				// boolean it returns is false.
				Session.Instance.ExchangeLevelRestoreExtracting = true;

				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(success));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_256", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Clears the agent's list of queued items and lowers the extracting flag only once the
		/// agent confirms.
		/// </summary>
		public SimpleResponse ResetExchangeExtractionList()
		{
			try
			{
				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				AgentServiceReturn extractResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						extractResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreResetExtractionList(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (extractResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_325", extractResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: extractResult);
				}

				Session.Instance.ExchangeLevelRestoreExtracting = false;

				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(string.Empty));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_326", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Asks the agent to stop a running extraction.
		/// </summary>
		public SimpleResponse CancelExchangeExtraction()
		{
			try
			{
				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_260", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				// The extracting flag is lowered before the agent call, so it stays lowered even
				// when the cancel request fails.
				Session.Instance.ExchangeLevelRestoreExtracting = false;

				var success = false;
				ExchangeResult<bool> cancelExtractionResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						cancelExtractionResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeCancelExtraction(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (cancelExtractionResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_261", cancelExtractionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: cancelExtractionResult);
				}

				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(success));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_262", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Tears down the Exchange session on the agent in two steps, reset and then dispose, and
		/// clears the local session state only when both succeed.
		/// </summary>
		public SimpleResponse ResetExchange()
		{
			try
			{
				// Raised first, so any guarded call that arrives while the reset runs fails with
				// its own disposing error.
				Session.Instance.ExchangeDisposing = true;

				var resetSuccess = false;
				var disposeSuccess = false;
				ExchangeResult<bool> resetResult = null, disposeResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						resetResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeReset(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken);
						return;
					});

				// When the reset fails, the dispose step is never attempted.
				if (resetResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_265", resetResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: resetResult);
				}

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						disposeResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeDispose(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (disposeResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_266", disposeResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: disposeResult);
				}

				// The reported success is true only when both agent calls return true.
				resetSuccess = resetResult.Result;
				disposeSuccess = disposeResult.Result;

				Session.Instance.ExchangeInitialized = false;
				// A fresh cache means path-style tree ids from the old session no longer resolve.
				Session.Instance.ExchangeSubNodes = new Dictionary<string, Contracts.Data.FileLevelRestore.ExchangeTreeNode>();

				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resetSuccess && disposeSuccess));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_267", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Fetches one complete email by its brief id and returns it mapped to the UI DTO.
		/// </summary>
		public SimpleResponse GetFullExchangeEmail(ExchangeItemIdBrief exchangeItemIdBrief)
		{
			try
			{

				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_257", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				Lannoto.Contracts.Data.FileLevelRestore.ExchangeEmail exchangeEmail = null;
				var exchangeItemId = ExchangeItemLevelRestoreMapper.MapId(exchangeItemIdBrief);
				ExchangeResult<Lannoto.Contracts.Data.FileLevelRestore.ExchangeEmail> getFullEmailResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						getFullEmailResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeGetFullEmail(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, exchangeItemId, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (getFullEmailResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_258", getFullEmailResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: getFullEmailResult);
				}

				exchangeEmail = getFullEmailResult.Result;
				return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(ExchangeItemLevelRestoreMapper.Map(exchangeEmail)));
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_259", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Asks the agent to sort its active mail list by a column, in ascending or descending
		/// order.
		/// </summary>
		public SimpleResponse SortExchangeItemList(int column, bool isAscending)
		{
			try
			{
				if (Session.Instance.ExchangeDisposing)
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_344", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

				// C# lets any int cast to an enum, so a number outside the defined columns reaches
				// the agent unchanged.
				Contracts.Data.FileLevelRestore.ExchangeColumn exchangeColumn = (Contracts.Data.FileLevelRestore.ExchangeColumn)column;
				AgentServiceReturn sortExchangeMailListResult = null;

				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						sortExchangeMailListResult = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreSortActiveMailList(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, exchangeColumn, isAscending, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (sortExchangeMailListResult.ReturnResult != AgentServiceReturnResult.NoError)
				{
					return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_345", sortExchangeMailListResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: sortExchangeMailListResult);
				}

				// Success carries a raw empty string rather than a JSON-serialized value.
				return ResponseMapper.MapSuccess(string.Empty);

			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_343", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}

		/// <summary>
		/// Returns the notification settings for one type through the Exchange agent interface, and
		/// has no disposing guard.
		/// </summary>
		public SimpleResponse GetNotificationSettings(int notificationType)
		{
			try
			{
				Lannoto.Contracts.Data.Config.NotificationSetting notificationSetting = null;
				ExchangeResult<Lannoto.Contracts.Data.Config.NotificationSetting> result = null;
				proxy.OpenConnection(
					Session.Instance.AgentServiceConnectionDetails,
					(serviceProxy) =>
					{
						result = ((IAgentExchangeItemLevelRestore)serviceProxy).ExchangeGetNotificationSettingRetrieve(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, (Contracts.Data.Config.NotificationType)notificationType, Session.Instance.ExchangeSessionToken);
						return;
					});

				if (result.ReturnResult == AgentServiceReturnResult.NoError)
				{
					notificationSetting = result.Result;

					// When the agent has no stored setting, a default is built for the requested
					// type so the UI always receives an object.
					if (notificationSetting == null)
					{
						notificationSetting = new Contracts.Data.Config.NotificationSetting
						{
							NotificationType = (Contracts.Data.Config.NotificationType)notificationType
						};

						// Only the Global type defaults to notifying on every event; other types
						// keep the default values of a new object.
						if(notificationSetting.NotificationType == Contracts.Data.Config.NotificationType.Global)
						{
							notificationSetting.NotifySuccess = true;
							notificationSetting.NotifyFailure = true;
							notificationSetting.NotifyWarnings = true;
							notificationSetting.NotifyRestoreSuccess = true;
						}
					}

					return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(NotificationSettingMapper.Map(notificationSetting)));
				}

				// A failed agent call, as opposed to an empty result, is reported with the agent's
				// return result.
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_268", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, caller: System.Reflection.MethodBase.GetCurrentMethod().Name, serviceResult: result);
			}
			catch (Exception ex)
			{
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_269", AgentServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
			}
		}
	}
}
