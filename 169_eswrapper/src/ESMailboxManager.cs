/*
 * Wraps an Exchange Web Services SOAP binding for one mailbox. The constructor sets up
 * credentials, the endpoint and optional impersonation, and most methods then build a request
 * object, send it through the shared m_mailbox binding and turn a failed response into an Esw
 * exception or a null result. GetConnectionFolderId has to run before anything that needs the
 * mailbox GUID or the server's own version, because only it fills m_MailboxGUID and switches the
 * requested version away from Exchange2007_SP1. CreateNewItem is the main write path: an
 * XmlItemParser rebuilds an item from XML, the item is saved (possibly through a typed fallback
 * folder and a move), its attachments are added, and the item is hard-deleted again if a later
 * step fails. GetFolderIdByPath resolves a stored folder path to an id, creating missing folders
 * and raising OnFolderCreate.
 */
using eswrapper.ExchangeWebServices;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using eswrapper.xmlparser;
using System.Net;

namespace eswrapper {
	class ESMailboxManager {

		public delegate void FolderCreateDelegate();
		/// <summary>
		/// Raised once for each folder that GetFolderIdByPath has to create while resolving a path;
		/// handlers receive no arguments.
		/// </summary>
		public event FolderCreateDelegate OnFolderCreate;

		/// <summary>
		/// The single binding behind every request. ConnectToMailBox creates it once,
		/// GetConnectionFolderId later rewrites its requested server version, and CreateNewItem
		/// reads that version for the parser. The other request methods assume it is set, which
		/// holds once the constructor has returned.
		/// </summary>
		private eswrapper.ExchangeWebServices.ExchangeServiceBinding m_mailbox = null;

		/// <summary>
		/// A folder counts as non-system when its class contains "IPF.Note" anywhere, so
		/// "IPF.Note.Custom" also passes, or when it equals one of the listed standard classes or
		/// plain "IPF". Any other non-empty class, for example "IPF.Configuration", is treated as
		/// system. A null or empty class returns false, so classless folders are counted as
		/// ordinary ones.
		/// </summary>
		public static bool IsSystemFolder(eswrapper.ExchangeWebServices.BaseFolderType folder) {
			string classX = folder.FolderClass;
			if (string.IsNullOrEmpty(classX))
				return false;

			if (classX.Contains("IPF.Note")
				|| classX == "IPF.Appointment"
				|| classX == "IPF.Task"
				|| classX == "IPF.Contact"
				|| classX == "IPF.StickyNote"
				|| classX == "IPF.Journal"
				|| classX == "IPF") {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stores the credentials, sets the static mismatch flag back to true for all instances,
		/// installs the certificate callback and builds the binding. ConnectToMailBox sends no
		/// request, so m_bConnected only records that the binding was built; the first network
		/// round trip happens in GetConnectionFolderId or another request method. A configuration
		/// failure reaches the caller as the exception ConnectToMailBox rethrows.
		/// </summary>
		public ESMailboxManager(string domain, string username, string password, string smtp, bool bDefaultCredential = false) {
			m_domain = domain;
			m_username = username;
			m_password = password;
			m_smtp = smtp;
			m_IsThrowMailboxMismatchException = true;
			// ServerCertificateValidationCallback is process-wide, so this replaces any callback
			// set elsewhere and applies to every HTTPS connection the process opens, not only to
			// this mailbox; each new manager assigns it again.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertificateValidationCallBack);
			m_bConnected = ConnectToMailBox(bDefaultCredential);
		}

		~ESMailboxManager() {
			m_mailbox = null;
		}

		/// <summary>
		/// The flag is static, so the setting is shared by every manager. The constructor sets it
		/// back to true, so false holds only until the next instance is created. While it is false,
		/// CreateNewItem skips its mailbox GUID check even when bCheckGUID is true.
		/// </summary>
		public static void SetIsThrowMailboxMismatchExceptionFlag(bool flag) {
			m_IsThrowMailboxMismatchException = flag;
		}

		/// <summary>
		/// Holds the version the server reported during GetConnectionFolderId, the marker "~ES2007"
		/// when none was reported, or null before that call. The setter discards any value assigned
		/// to it, as do the setters of Username, Domain and Smtp.
		/// </summary>
		public string ServerVersion {
			get {
				return m_ServerVersion;
			}
			set { }
		}
		public string Username {
			get { return m_username; }
			set { }
		}

		public string Domain {
			get { return m_domain; }
			set { }
		}

		public string Smtp {
			get { return m_smtp; }
			set { }
		}

		/// <summary>
		/// Joins the stored user name and domain: user "svc" with domain "corp" gives "svc@corp".
		/// The Smtp value is not used here.
		/// </summary>
		public string GetEmailAdress() {
			return m_username + '@' + m_domain;
		}

		/// <summary>
		/// Returns true once the constructor has returned, because ConnectToMailBox either returns
		/// true or throws; it does not show whether the server was reached.
		/// </summary>
		public bool IsConnected() {
			return m_bConnected;
		}

		//Установка соединения и проверка. Получение Mailbox GUID
		public string GetConnectionFolderId() {
			// The root message folder is fetched with all properties. Its id is both the return
			// value and the source of the mailbox GUID. GetWellKnownFolder throws EswException
			// when the server reports a failure.
			string connectionFolderId = GetWellKnownFolder(DistinguishedFolderIdNameType.msgfolderroot).FolderId.Id;
			if (string.IsNullOrEmpty(connectionFolderId)) {
				return null;
			}
			else {
				// GetMailboxGUIDFromKey needs a Base64 id long enough to yield 36 non-zero bytes
				// after its first four; otherwise it throws.
				m_MailboxGUID = GetMailboxGUIDFromKey(connectionFolderId);

            	// ServerVersionInfoValue comes from the header of the GetFolder response just
            	// received, so this read depends on the call above having run first.
            	m_ServerVersion = m_mailbox.ServerVersionInfoValue.Version;
				if (!String.IsNullOrEmpty(m_ServerVersion)) {
					// From here on, later requests and the parser in CreateNewItem use the
					// server's own version instead of the Exchange2007_SP1 set during connection.
					m_mailbox.RequestServerVersionValue.Version = ESWUtils.GetEnumByName<ExchangeVersionType>(m_ServerVersion);
				}
				else {
					// When no version was reported, ServerVersion gets the marker "~ES2007" and
					// requests drop to plain Exchange2007.
					m_ServerVersion = "~ES2007";
					m_mailbox.RequestServerVersionValue.Version = ExchangeVersionType.Exchange2007;
            	}

				Logger.WriteLine(string.Format("ServerVersion: {0}\nMailbox GUID: {1}", m_ServerVersion, m_MailboxGUID));
				return connectionFolderId;
			}
		}

		//Открывает папку по заранее определенному пути
		//folderType - //eswrapper.ExchangeWebServices.DistinguishedFolderIdNameType.msgfolderroot
		public eswrapper.ExchangeWebServices.BaseFolderType GetWellKnownFolder(DistinguishedFolderIdNameType folderType) {
			// Returns null only when no binding exists. A server error throws instead, carrying
			// the server's message text.
			if (m_mailbox == null) {
				return null;
			}

			DistinguishedFolderIdType[] folderIds = new DistinguishedFolderIdType[1];
			folderIds[0] = new DistinguishedFolderIdType();
			folderIds[0].Id = folderType;

			FolderResponseShapeType folderShape = new FolderResponseShapeType();
			folderShape.BaseShape = DefaultShapeNamesType.AllProperties;

			GetFolderType getFolder = new GetFolderType();
			getFolder.FolderIds = folderIds;
			getFolder.FolderShape = folderShape;

			GetFolderResponseType response = m_mailbox.GetFolder(getFolder);
			// Only one distinguished id is requested, so the first response message and its first
			// folder hold the answer.
			FolderInfoResponseMessageType folderInfoResponseMessageType = (FolderInfoResponseMessageType)response.ResponseMessages.Items[0];
			if (folderInfoResponseMessageType.ResponseClass == ResponseClassType.Success) {
				return ((FolderInfoResponseMessageType)response.ResponseMessages.Items[0]).Folders[0];
			}
			else {
				throw new EswException(folderInfoResponseMessageType.MessageText);
			}
		}

		//Возвращает список папок из указанной папки
		//Параметр parentFolderID необязательный. Если не задано, ищет в главной папке
		public System.Collections.Generic.List<BaseFolderType> GetSubFoldersList(string parentFolderID) {
			// Stays null unless the server returns at least one subfolder, so callers must treat
			// null as an empty list.
			System.Collections.Generic.List<BaseFolderType> arrFolders = null;
				
			//Формируем запрос
			FindFolderType findFolder = new FindFolderType();
			findFolder.Traversal = FolderQueryTraversalType.Shallow;

			//Устанавливаем, какие именно данные должен вернуть сервер
			FolderResponseShapeType folderShape = new FolderResponseShapeType();
			folderShape.BaseShape = DefaultShapeNamesType.AllProperties;
			findFolder.FolderShape = folderShape;

			//По какому каталогу будем осуществлять поиск
			FolderIdType parentFolderIdType = new FolderIdType();
			parentFolderIdType.Id = parentFolderID;

			//Помещаем объект parentFolderID в массив
			findFolder.ParentFolderIds = new BaseFolderIdType[1];
			findFolder.ParentFolderIds[0] = parentFolderIdType;

			//Пересылаем запрос серверу Exchange
			FindFolderResponseType response = m_mailbox.FindFolder(findFolder);
			// A shallow FindFolder with one parent id yields one response message. Any class other
			// than success throws EswException with the server's text.
			foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
				FindFolderResponseMessageType findFolderResponseMessage = responseMessage as FindFolderResponseMessageType;
				if (findFolderResponseMessage.ResponseClass == ResponseClassType.Success) {
					BaseFolderType[] foldersArray = findFolderResponseMessage.RootFolder.Folders;
					if (foldersArray.Length > 0) {
						arrFolders = new System.Collections.Generic.List<BaseFolderType>(foldersArray.Length);
						foreach (BaseFolderType curFolder in foldersArray) {
							arrFolders.Add(curFolder);
						}
					}
				}
				else {
					throw new EswException(responseMessage.MessageText);
				}
			}
			return arrFolders;
		}

		//Получает количество записей (Попытка)
		public int GetItemsCntHard(string parentFolderID) {
			// Counts by paging IdOnly results 1000 at a time, so no item bodies are transferred.
			// With 2500 items the pages hold 1000, 1000 and 500, and the short third page returns
			// 2500. With exactly 2000 items a third request is needed, and its empty page returns
			// 2000. An empty folder returns 0 on the first request.
			const int stepItemsCnt = 1000;
			int offset = 0;
			int itemsCnt = 0;

			FindItemType findItem = new FindItemType();
			findItem.Traversal = ItemQueryTraversalType.Shallow;
			ItemResponseShapeType itemShape = new ItemResponseShapeType();
			itemShape.BaseShape = DefaultShapeNamesType.IdOnly;
			findItem.ItemShape = itemShape;

			FolderIdType parentFolderIdType = new FolderIdType();
			parentFolderIdType.Id = parentFolderID;

			findItem.ParentFolderIds = new BaseFolderIdType[1];
			findItem.ParentFolderIds[0] = parentFolderIdType;

			while (true) {
				IndexedPageViewType indexedPageView = new IndexedPageViewType();
				indexedPageView.BasePoint = IndexBasePointType.Beginning;
				indexedPageView.MaxEntriesReturned = stepItemsCnt;
				indexedPageView.MaxEntriesReturnedSpecified = true;
				indexedPageView.Offset = offset;
				// A new page view is built on each pass so that the advanced offset is sent with
				// the next FindItem.
				findItem.Item = indexedPageView;

				FindItemResponseType response = m_mailbox.FindItem(findItem);
				foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
					FindItemResponseMessageType findItemResponseMessage = (FindItemResponseMessageType)responseMessage;
					if (findItemResponseMessage.ResponseClass == ResponseClassType.Success) {
						ArrayOfRealItemsType arrItems = (ArrayOfRealItemsType)findItemResponseMessage.RootFolder.Item;
						if (arrItems.Items != null) {
							itemsCnt += arrItems.Items.Length;
						}
						// The count returns once a page comes back with fewer items than requested.
						if (arrItems.Items == null || arrItems.Items.Length < stepItemsCnt)
							return itemsCnt;
					}
					else
						throw new EswException(findItemResponseMessage.MessageText);
				}
				// Reached only after a full page, so the next request starts right after the items
				// already counted.
				offset += stepItemsCnt;
			}
		}

		//Поиск информации о всех письмах в указанном каталоге
		public System.Collections.Generic.List<ItemType> FindItems(string parentFolderID, int count = 1000, int offset = 0) {
			System.Collections.Generic.List<ItemType> arrItemsList = null;

			FindItemType findItem = new FindItemType();
			findItem.Traversal = ItemQueryTraversalType.Shallow;

			ItemResponseShapeType itemShape = new ItemResponseShapeType();
			itemShape.BaseShape = DefaultShapeNamesType.AllProperties;
			findItem.ItemShape = itemShape;

			IndexedPageViewType indexedPageView = new IndexedPageViewType();
			indexedPageView.BasePoint = IndexBasePointType.Beginning;
			indexedPageView.MaxEntriesReturned = count;
			indexedPageView.MaxEntriesReturnedSpecified = true;
			indexedPageView.Offset = offset;
			findItem.Item = indexedPageView;

			FolderIdType parentFolderIdType = new FolderIdType();
			parentFolderIdType.Id = parentFolderID;
			findItem.ParentFolderIds = new BaseFolderIdType[1];
			findItem.ParentFolderIds[0] = parentFolderIdType;

			findItem.ItemShape.AdditionalProperties = GetAllPathToExtFldArray();

			FindItemResponseType response = m_mailbox.FindItem(findItem);
			foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
				FindItemResponseMessageType findItemResponseMessage = (FindItemResponseMessageType)responseMessage;
				if (findItemResponseMessage.ResponseClass == ResponseClassType.Success) {
					ArrayOfRealItemsType arrItems = (ArrayOfRealItemsType)findItemResponseMessage.RootFolder.Item;
					if (arrItems.Items != null) {
						arrItemsList = new System.Collections.Generic.List<ItemType>(arrItems.Items.Length);
						for (int i = 0; i < arrItems.Items.Length; ++i) {
							arrItemsList.Add(arrItems.Items[i]);
						}
					}
				}
				else {
					throw new EswException(findItemResponseMessage.MessageText);
				}
			}
			return arrItemsList;
		}
		
		/// <summary>
		/// Counts the direct subfolders that IsSystemFolder does not mark as system. Returns 0 when
		/// there are none and throws EswException on a failed response.
		/// </summary>
		public int GetSubCnt(string parentFolderID) {
			FindFolderType findFolder = new FindFolderType();
			findFolder.Traversal = FolderQueryTraversalType.Shallow;

			FolderResponseShapeType folderShape = new FolderResponseShapeType();
			folderShape.BaseShape = DefaultShapeNamesType.IdOnly;
			findFolder.FolderShape = folderShape;

			FolderIdType parentFolderIdType = new FolderIdType();
			parentFolderIdType.Id = parentFolderID;
			findFolder.ParentFolderIds = new BaseFolderIdType[1];
			findFolder.ParentFolderIds[0] = parentFolderIdType;

			FindFolderResponseType response = m_mailbox.FindFolder(findFolder);
			int foldersCnt = 0;
			foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
				FindFolderResponseMessageType findFolderResponseMessage = responseMessage as FindFolderResponseMessageType;
				if (findFolderResponseMessage.ResponseClass == ResponseClassType.Success) {
					BaseFolderType[] foldersArray = findFolderResponseMessage.RootFolder.Folders;
					if (foldersArray.Length > 0) {
						System.Collections.Generic.List<BaseFolderType> arrFolders = new System.Collections.Generic.List<BaseFolderType>(foldersArray.Length);
						foreach (BaseFolderType curFolder in foldersArray) {
							if (IsSystemFolder(curFolder) == false)
								++foldersCnt;
						}
					}
				}
				else {
					throw new EswException(responseMessage.MessageText);
				}
			}
			return foldersCnt;
		}

		/// <summary>
		/// Sends one FindFolder for all entries at once and writes each entry's count of non-system
		/// subfolders into folderCnt. It relies on the response messages coming back in the same
		/// order as the parent ids, which k tracks. A failed message throws after the earlier
		/// entries have already been updated.
		/// </summary>
		public void UpdateSubFoldersCnt(ref System.Collections.Generic.List<EntityInfo> entList) {
			FindFolderType findFolder = new FindFolderType();
			findFolder.Traversal = FolderQueryTraversalType.Shallow;

            FolderResponseShapeType folderShape = new FolderResponseShapeType();
            folderShape.BaseShape = DefaultShapeNamesType.AllProperties;
            findFolder.FolderShape = folderShape;

			FolderIdType[] parentFolderIds = new FolderIdType[entList.Count];
			for (int i = 0; i < entList.Count; ++i) {
				parentFolderIds[i] = new FolderIdType();
				parentFolderIds[i].Id = entList[i].ID.EWSid;
			}

			findFolder.ParentFolderIds = parentFolderIds;

			FindFolderResponseType response = m_mailbox.FindFolder(findFolder);
			int k = 0;
			int foldersCnt = 0;
			foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
				FindFolderResponseMessageType findFolderResponseMessage = responseMessage as FindFolderResponseMessageType;
				if (findFolderResponseMessage.ResponseClass == ResponseClassType.Success) {
					// Reset for each response message, so each entry gets only its own folder's
					// count.
					foldersCnt = 0;
					BaseFolderType[] foldersArray = findFolderResponseMessage.RootFolder.Folders;
					if (foldersArray.Length > 0) {
						foreach (BaseFolderType curFolder in foldersArray) {
							if (IsSystemFolder(curFolder) == false)
								++foldersCnt;
						}
					}
					entList[k++].folderCnt = foldersCnt;
				}
				else {
					throw new EswException(responseMessage.MessageText);
				}
			}
		}

		public ItemType GetItem(string itemID) {
			// Returns the full item with all properties and the extended set. Returns null when
			// the first response message is not an item-info message, and throws EswException when
			// the server fails or returns no item.
			ItemType getItemsIdType = new ItemType();

			getItemsIdType.ItemId = new ItemIdType();
			getItemsIdType.ItemId.Id = itemID;

			GetItemType getItem = new GetItemType();
			getItem.ItemShape = new ItemResponseShapeType();
			getItem.ItemShape.BaseShape = DefaultShapeNamesType.AllProperties;
			getItem.ItemIds = new ItemIdType[1];
			getItem.ItemIds[0] = getItemsIdType.ItemId;

			getItem.ItemShape.AdditionalProperties = GetAllPathToExtFldArray();

			GetItemResponseType response = m_mailbox.GetItem(getItem);
			ItemInfoResponseMessageType itemInfoResponseMsg = response.ResponseMessages.Items[0] as ItemInfoResponseMessageType;
			if (itemInfoResponseMsg != null) {
				if (itemInfoResponseMsg.ResponseClass == ResponseClassType.Success
					&& itemInfoResponseMsg.Items.Items != null && itemInfoResponseMsg.Items.Items.Length > 0) {
					getItemsIdType = itemInfoResponseMsg.Items.Items[0];
				}
				else {
					throw new EswException(itemInfoResponseMsg.MessageText);
				}
			}
			else {
				return null;
			}
			return getItemsIdType;
		}

		/// <summary>
		/// When the passed item has no attachment list loaded, it is fetched again with all
		/// properties to get one. Each listed attachment is then fetched in full through
		/// GetAttachment, and the ContentId from the item's summary entry is copied onto the
		/// fetched object. Attachments that GetAttachment cannot load are left out. Returns null
		/// when the item has no attachments at all.
		/// </summary>
		public System.Collections.Generic.List<AttachmentType> FindAttachments(ItemType item) {
			ItemType currItem = item;

			if (currItem.Attachments == null) {
				GetItemType itemT = new GetItemType();
				itemT.ItemShape = new ItemResponseShapeType();
				itemT.ItemShape.BaseShape = DefaultShapeNamesType.AllProperties;
				itemT.ItemIds = new ItemIdType[1];
				itemT.ItemIds[0] = currItem.ItemId;

				GetItemResponseType getItemSet = m_mailbox.GetItem(itemT);
				ItemInfoResponseMessageType itemInfo = getItemSet.ResponseMessages.Items[0] as ItemInfoResponseMessageType;
				if (itemInfo != null) {
					if (itemInfo.ResponseClass == ResponseClassType.Success
						&& itemInfo.Items.Items != null && itemInfo.Items.Items.Length > 0) {
						currItem = itemInfo.Items.Items[0];
					}
					else {
						throw new EswException(itemInfo.MessageText);
					}
				}
				else {
					return null;
				}
			}

			if (currItem.Attachments != null) {
				AttachmentType[] itemAttacchments = currItem.Attachments;
				System.Collections.Generic.List<AttachmentType> attachmentList = new System.Collections.Generic.List<AttachmentType>(itemAttacchments.Length);
				for (int index = 0; index < itemAttacchments.Length; ++index) {
					AttachmentType attachObj = GetAttachment(itemAttacchments[index].AttachmentId);
					if (attachObj != null) {
						attachObj.ContentId = itemAttacchments[index].ContentId;
						attachmentList.Add(attachObj);
					}
				}
				return attachmentList;
			}
			return null;
		}

		/// <summary>
		/// Requests one attachment by id together with the extended properties. A failed, missing
		/// or empty response yields null rather than an exception, and FindAttachments relies on
		/// that to leave the attachment out.
		/// </summary>
		public AttachmentType GetAttachment(AttachmentIdType AttachID) {
			GetAttachmentType getAttachmentTypeObj = new GetAttachmentType();

			RequestAttachmentIdType[] requestAttachmentIdTypeAttachIDs = new RequestAttachmentIdType[1];
			requestAttachmentIdTypeAttachIDs[0] = new RequestAttachmentIdType();
			requestAttachmentIdTypeAttachIDs[0].Id = AttachID.Id;
			getAttachmentTypeObj.AttachmentIds = requestAttachmentIdTypeAttachIDs;

			getAttachmentTypeObj.AttachmentShape = new AttachmentResponseShapeType();

			PathToExtendedFieldType[] extended = GetAllPathToExtFldArray();
			getAttachmentTypeObj.AttachmentShape.AdditionalProperties = extended;

			GetAttachmentResponseType getAttachmentSet = m_mailbox.GetAttachment(getAttachmentTypeObj);
			AttachmentInfoResponseMessageType response = getAttachmentSet.ResponseMessages.Items[0] as AttachmentInfoResponseMessageType;
			if (response != null && response.ResponseClass == ResponseClassType.Success && response.Attachments != null && response.Attachments.Length > 0) {
				return response.Attachments[0];
			}

			return null;
		}

		/// <summary>
		/// Only file attachments carry raw bytes here; item attachments and null input return null.
		/// </summary>
		public byte[] GetAttachmentContent(AttachmentType attach) {
			if (attach is FileAttachmentType) {
				FileAttachmentType file = attach as FileAttachmentType;
				return file.Content;
			}

			return null;
		}

		/// <summary>
		/// Compares the GUID embedded in the XML with this mailbox's GUID. m_MailboxGUID is filled
		/// only by GetConnectionFolderId, so before that call the comparison is against null. The
		/// parser is built for Exchange2013 whatever version the server reported.
		/// </summary>
		public bool IsOriginal(string inXML) {
			//Get Mailbox GUID
			XmlItemParser parser = new XmlItemParser(inXML, this, eswrapper.ExchangeWebServices.ExchangeVersionType.Exchange2013);
			string mboxGUID = parser.GetMailboxGUID();
			if (mboxGUID != m_MailboxGUID) {
				return false;
			}
			return true;
		}

		//Создание нового письма в папке назначения и удаление старого
		public ItemType CreateNewItem(string inXML, string destFolder, bool bCheckGUID = false, bool bNeedItem = false) {

			// The parser gets the version set by GetConnectionFolderId, or Exchange2007_SP1 if
			// that method has not run yet.
			XmlItemParser parser = new XmlItemParser(inXML, this, m_mailbox.RequestServerVersionValue.Version);

			//Get Mailbox GUID
			if (bCheckGUID && m_IsThrowMailboxMismatchException) {
				string mboxGUID = parser.GetMailboxGUID();
				if (mboxGUID != m_MailboxGUID) {
					throw new EswMailboxMismatchException("Mismatch mailboxes");
				}
			}

			try {
				// Set when the item had to be created in a typed fallback folder and still needs
				// moving to destFolder.
				bool isNeedMove2Folder = false;
				string itemId = string.Empty;
				string newChangeKey = string.Empty;

				//Создание Item-а
				ItemType newItem = parser.GetItem();

				//Пересоздаем письмо
				FolderIdType folderIDT = new FolderIdType();
				folderIDT.Id = destFolder;
				BaseResponseMessageType responseMsg = __CreateItem(newItem, folderIDT);
				ResponseMessageType resMessage = responseMsg.ResponseMessages.Items[0];
				if (resMessage.ResponseClass != ResponseClassType.Success) {
					// These four codes mean the item type does not fit destFolder, so the item is
					// created in the matching default folder instead: calendar items go to
					// calendar, tasks to tasks, contacts to contacts and post items to drafts.
					if (resMessage.ResponseCode == ResponseCodeType.ErrorCannotCreateCalendarItemInNonCalendarFolder
						|| resMessage.ResponseCode == ResponseCodeType.ErrorCannotCreateTaskInNonTaskFolder
						|| resMessage.ResponseCode == ResponseCodeType.ErrorCannotCreateContactInNonContactFolder
						|| resMessage.ResponseCode == ResponseCodeType.ErrorCannotCreatePostItemInNonMailFolder) {
						DistinguishedFolderIdType folderDIDT = new DistinguishedFolderIdType();
						folderDIDT.Id = DistinguishedFolderIdNameType.calendar;

						switch (resMessage.ResponseCode) {

						case ResponseCodeType.ErrorCannotCreateCalendarItemInNonCalendarFolder:
							folderDIDT.Id = DistinguishedFolderIdNameType.calendar;
							break;
						case ResponseCodeType.ErrorCannotCreateTaskInNonTaskFolder:
							folderDIDT.Id = DistinguishedFolderIdNameType.tasks;
							break;
						case ResponseCodeType.ErrorCannotCreateContactInNonContactFolder:
							folderDIDT.Id = DistinguishedFolderIdNameType.contacts;
							break;
						case ResponseCodeType.ErrorCannotCreatePostItemInNonMailFolder:
							folderDIDT.Id = DistinguishedFolderIdNameType.drafts;
							break;
						default:
							return null;
						}

						responseMsg = __CreateItem(newItem, folderDIDT);
						resMessage = responseMsg.ResponseMessages.Items[0];
						isNeedMove2Folder = true;
					}

					// Covers both a first failure with any other code and a failed retry in the
					// fallback folder. GetException picks the exception type from the response
					// code.
					if (resMessage.ResponseClass != ResponseClassType.Success) {
						Logger.WriteError(newItem, resMessage.MessageText);
						throw GetException(resMessage);
					}
				}
				Logger.WriteLine(string.Format("Item created: \"{0}\"", newItem.Subject));
                
                //Get Item ID
				ItemInfoResponseMessageType itemInfoResponseMsg = resMessage as ItemInfoResponseMessageType;
				// Only one item is created, so after the loop itemId and newChangeKey hold that
				// single item's values.
				ItemType[] createdItemArr = itemInfoResponseMsg.Items.Items;
				foreach (ItemType createdItem in createdItemArr) {
					itemId = createdItem.ItemId.Id;
					newChangeKey = createdItem.ItemId.ChangeKey;
				}

				//Создание аттачей и реплаев
				AttachmentType[] attactmentsArr = parser.GetAttachments();
				if (attactmentsArr != null) {
					CreateAttachmentType createAttachments = new CreateAttachmentType();
					createAttachments.ParentItemId = new ItemIdType();
					createAttachments.ParentItemId.Id = itemId;
					createAttachments.Attachments = new AttachmentType[attactmentsArr.Length];

					createAttachments.Attachments = attactmentsArr;

					try {
						CreateAttachmentResponseType response = m_mailbox.CreateAttachment(createAttachments);
						// Response messages line up with createAttachments.Attachments, so index i
						// names the failing attachment in the log. On the first failure the new
						// item is hard-deleted, so no half-built copy stays in the mailbox.
						for (int i = 0; i < response.ResponseMessages.Items.Length; ++i) {
							if (response.ResponseMessages.Items[i].ResponseClass != ResponseClassType.Success) {
								string str = String.Format("Create attachment error: {0} Name: {1}", response.ResponseMessages.Items[i].MessageText, createAttachments.Attachments[i].Name);
								Logger.WriteLine(str);
								DeleteItem(itemId);
								Logger.WriteLine(string.Format("Item deleted: \"{0}\"", newItem.Subject));
								throw GetException(response.ResponseMessages.Items[i]);
							}
							else
							{
								if( i == response.ResponseMessages.Items.Length - 1 )
								{
									AttachmentInfoResponseMessageType createdAttach = response.ResponseMessages.Items[0] as AttachmentInfoResponseMessageType;
									string itemChangeKey = createdAttach.Attachments[0].AttachmentId.RootItemChangeKey;
								}
							}
						}
					}
					catch (EswException)
					{
						// An EswException raised in the loop above is rethrown unchanged, so the
						// handler below does not wrap it.
						throw;
					}
					catch (Exception ex) {
						// Any other failure, such as a transport error, also removes the created
						// item and is wrapped as EswBadItemException.
						DeleteItem(itemId);
						Logger.WriteLine(string.Format("Item deleted: \"{0}\"", newItem.Subject));
						throw new EswBadItemException(ex.Message, ex);
					}
				}

				// With bNeedItem the caller gets the item as stored on the server instead of the
				// parsed object.
				if (bNeedItem)
					newItem = GetItem(itemId);

				if (isNeedMove2Folder) {
					// responseMsg still holds the create response from the fallback folder, so its
					// first item id is the one moved to the folder the caller asked for.
					responseMsg = __MoveItem(((ItemInfoResponseMessageType)responseMsg.ResponseMessages.Items[0]).Items.Items[0].ItemId, folderIDT);
					resMessage = responseMsg.ResponseMessages.Items[0];

					if (resMessage.ResponseClass != ResponseClassType.Success) {
						// A failed move deletes the item from the fallback folder before throwing.
						DeleteItem(itemId);
						Logger.WriteError(newItem, resMessage.MessageText);
						throw GetException(resMessage);
					}
					
					if (bNeedItem) {
						ItemInfoResponseMessageType itemResMessage = resMessage as ItemInfoResponseMessageType;
						// MoveItem was asked to return new ids. When the response has none,
						// FindOneItem finds the moved item again by creation time, size and
						// subject.
						if (itemResMessage.Items.Items != null) {
							ItemType getItemResult = itemResMessage.Items.Items[0];
							itemId = getItemResult.ItemId.Id;
						}
						else {
							ItemIdType itIdType = FindOneItem(folderIDT.Id, newItem);
							if (itIdType == null) {
								throw new EswException("Can`t find item after MoveTo()");
							}
							itemId = itIdType.Id;
						}

						newItem = GetItem(itemId);
					}
				}
				return newItem;
			}
			catch (Exception) {
				throw;
			}
			finally {
				parser = null;

				// When the process working set exceeds 500 MB (524,288,000 bytes), a full
				// collection is forced after the item is handled. The parser reference is cleared
				// first so that its data can be collected.
				long megabyte = 1024 * 1024;
				long workingSetSize = Process.GetCurrentProcess().WorkingSet64;
				if (workingSetSize > (500 * megabyte))
					GC.Collect(); 
			}
		}

		/// <summary>
		/// Hard-deletes one item without sending meeting cancellations. Only the Error class
		/// throws; warnings still return true.
		/// </summary>
		public bool DeleteItem(string ItemId) {
			DeleteItemType deleteItem = new DeleteItemType();
			deleteItem.DeleteType = DisposalType.HardDelete;
			ItemIdType[] idArray = new ItemIdType[1];
			idArray[0] = new ItemIdType();
			idArray[0].Id = ItemId;
			deleteItem.ItemIds = idArray;
			deleteItem.SendMeetingCancellations = CalendarItemCreateOrDeleteOperationType.SendToNone;
			deleteItem.SendMeetingCancellationsSpecified = true;

			DeleteItemResponseType deleteSet = m_mailbox.DeleteItem(deleteItem);
			ResponseMessageType[] rmArr = deleteSet.ResponseMessages.Items;
			foreach (ResponseMessageType rm in rmArr) {
				if (rm.ResponseClass == ResponseClassType.Error) {
					throw new EswException(rm.MessageText);
				}
			}

			return true;
		}

		//Создание новой папки
		public string CreateFolder(string destFolderId, ref string folderName, string type) {
			//Создаем объект FolderType
			FolderType newAppointmentsFolder = new FolderType();
			newAppointmentsFolder.DisplayName = folderName.TrimEnd(new Char[] { ' ' });
			newAppointmentsFolder.FolderClass = type;

			//Определяем родительскую папку для создаваемой папки
			TargetFolderIdType targetFolder = new TargetFolderIdType();
			FolderIdType folderIdType = new FolderIdType();
			folderIdType.Id = destFolderId;
			targetFolder.Item = folderIdType;

			CreateFolderType createFolder = new CreateFolderType();
			createFolder.Folders = new FolderType[] { newAppointmentsFolder };
			createFolder.ParentFolderId = targetFolder;

			int i = 0;
			// The loop ends only by returning the new id or by throwing.
			while (true) {
				CreateFolderResponseType resp = m_mailbox.CreateFolder(createFolder);
				ResponseMessageType[] res = resp.ResponseMessages.Items;
				foreach (ResponseMessageType message_ in res) {
					FolderInfoResponseMessageType message = message_ as FolderInfoResponseMessageType;

					if (message.ResponseClass == ResponseClassType.Error) {
						Logger.WriteError(newAppointmentsFolder, message.MessageText);

						if (message.ResponseCode != ResponseCodeType.ErrorFolderExists)
							throw new EswCreateFolderException(message.MessageText);

						newAppointmentsFolder.DisplayName = String.Format("{0}({1})", folderName, ++i);
					}
					else {
						folderName = newAppointmentsFolder.DisplayName;
						return message.Folders[0].FolderId.Id;
					}
				}
			}	//	while
		}

		//Удаление папки
		public bool DeleteFolder(string folderID) {
			DeleteFolderType deleteFolder = new DeleteFolderType();
			deleteFolder.DeleteType = DisposalType.HardDelete;
			FolderIdType[] idArray = new FolderIdType[1];
			idArray[0] = new FolderIdType();
			idArray[0].Id = folderID;
			deleteFolder.FolderIds = idArray;

			DeleteFolderResponseType deleteSet = m_mailbox.DeleteFolder(deleteFolder);
			ResponseMessageType[] rmArr = deleteSet.ResponseMessages.Items;
			foreach(ResponseMessageType rm in rmArr) {
				if (rm.ResponseClass == ResponseClassType.Error) {
					throw new EswException(rm.MessageText);
				}
			}

			return true;
		}

		//Переименование папки
		public bool RenameFolder(string EWSid, string newName) {
			FolderIdType folderIDT = GetFullFolderID(EWSid);

			FolderChangeType changeFolder = new FolderChangeType();
			changeFolder.Item = folderIDT;

			SetFolderFieldType setFolder = new SetFolderFieldType();
			PathToUnindexedFieldType pathUF = new PathToUnindexedFieldType();
			pathUF.FieldURI = UnindexedFieldURIType.folderDisplayName;

			FolderType folder = new FolderType();
			folder.DisplayName = newName;

			setFolder.Item = pathUF;
			setFolder.Item1 = folder;

			changeFolder.Updates = new FolderChangeDescriptionType[] { setFolder };

			UpdateFolderType updateFolder = new UpdateFolderType();
			updateFolder.FolderChanges = new FolderChangeType[] { changeFolder };

			UpdateFolderResponseType responce = m_mailbox.UpdateFolder(updateFolder);
			ArrayOfResponseMessagesType arrOfResponseMessages = responce.ResponseMessages;
			ResponseMessageType[] arrRespMsgTp = arrOfResponseMessages.Items;

			if (arrRespMsgTp[0].ResponseClass == ResponseClassType.Error) {
				throw new EswException(arrRespMsgTp[0].MessageText);
			}

			return true;
		}

		/// <summary>
		/// Loads the full item, including the extended properties, and hands it together with this
		/// manager to XmlCreator to build the XML.
		/// </summary>
		public string CreateItemXml(string itemID) {
			ItemType item = GetItem(itemID);
			XmlCreator xmlCreator = new XmlCreator();
			return xmlCreator.CreateXml(item, this);
		}

		/// <summary>
		/// Reads the folder path stored in the XML and resolves it to a folder id, creating any
		/// missing folders on the way. The parser gets no manager and a fixed Exchange2013 version.
		/// </summary>
		public string CreateItemPath(string inXML) {
			XmlItemParser parser = new XmlItemParser(inXML, null, eswrapper.ExchangeWebServices.ExchangeVersionType.Exchange2013);
			string itemPath = parser.GetItemPath();

			return GetFolderIdByPath(itemPath);
		}

		public string MailboxGUID {
			get { return m_MailboxGUID; }
		}

		//*********************
		bool m_bConnected { get; set; }
		//*********************
		string m_domain { get; set; }
		string m_username { get; set; }
		string m_password { get; set; }
		string m_smtp { get; set; }
		/// <summary>
		/// Filled only by GetConnectionFolderId; IsOriginal and CreateNewItem compare parsed GUIDs
		/// against it.
		/// </summary>
		string m_MailboxGUID { get; set; }
		string m_ServerVersion { get; set; }
		static bool m_IsThrowMailboxMismatchException { get; set; }

		/// <summary>
		/// Accepts a server certificate only when SslPolicyErrors reports no error at all. A name
		/// mismatch, a chain problem or a missing certificate makes the HTTPS request fail.
		/// </summary>
		private static bool CertificateValidationCallBack(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors) {
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// Builds the binding only on the first call and sends no request. The domain serves as
		/// both the credential domain and the host name of the EWS endpoint. With
		/// bDefaultCredential the process identity is used and the stored user name and password
		/// are ignored. A non-empty smtp turns on impersonation of that primary SMTP address for
		/// every later request. Exceptions are written to Trace and rethrown.
		/// </summary>
		private bool ConnectToMailBox(bool bDefaultCredential = false) {
			try {
				if (m_mailbox != null)
					return true;

				m_mailbox = new eswrapper.ExchangeWebServices.ExchangeServiceBinding();
				m_mailbox.RequestServerVersionValue = new RequestServerVersion();

				//Exchange2007_SP1 instead of Exchange2007 for deleting inline attachments
				m_mailbox.RequestServerVersionValue.Version = ExchangeVersionType.Exchange2007_SP1;
				if (!bDefaultCredential)
					m_mailbox.Credentials = new NetworkCredential(m_username, m_password, m_domain);
				else
					m_mailbox.UseDefaultCredentials = bDefaultCredential;

				m_mailbox.Url = "https://" + m_domain + "/ews/Exchange.asmx";

				//Impersonated user
				if (!String.IsNullOrEmpty(m_smtp)) {
					m_mailbox.ExchangeImpersonation = new ExchangeImpersonationType();
					m_mailbox.ExchangeImpersonation.ConnectingSID = new ConnectingSIDType();
					m_mailbox.ExchangeImpersonation.ConnectingSID.Item = m_smtp;
					m_mailbox.ExchangeImpersonation.ConnectingSID.ItemElementName = ItemChoiceType.PrimarySmtpAddress;
				}

				return true;
			} catch (Exception exc) {
				Trace.WriteLine(exc.Message);
				throw;
			}
		}
		//**********************

		private string GetMailboxGUIDFromKey(string id) {
			byte[] arr = Convert.FromBase64String(id);

			string result = "";
			int length = 36;
			int k = 4;
			int l = 0;
			while (length > 0) {
				if (arr[k + l] != 0x00) {
					result += Encoding.Default.GetString(arr, k + l, 1);
					--length;
				}

				++l;
			}

			return result;
		}

		//CreateItemResponseType
		private eswrapper.ExchangeWebServices.CreateItemResponseType __CreateItem(ItemType newItem, BaseFolderIdType destFolder) {
			CreateItemType createItem = new CreateItemType();
			createItem.SavedItemFolderId = new TargetFolderIdType();
			createItem.SavedItemFolderId.Item = destFolder;
			createItem.MessageDisposition = MessageDispositionType.SaveOnly;
			createItem.MessageDispositionSpecified = true;
			createItem.Items = new NonEmptyArrayOfAllItemsType();
			createItem.Items.Items = new ItemType[1];
			createItem.Items.Items[0] = newItem;
			createItem.SendMeetingInvitations = CalendarItemCreateOrDeleteOperationType.SendToNone;
			createItem.SendMeetingInvitationsSpecified = true;
			return m_mailbox.CreateItem(createItem);
		}

		//BaseResponseMessageType
		private eswrapper.ExchangeWebServices.BaseResponseMessageType __MoveItem(ItemIdType itemId, BaseFolderIdType destFolder) {
			MoveItemType moveItem = new MoveItemType();
			moveItem.ItemIds = new BaseItemIdType[1];
			moveItem.ItemIds[0] = itemId;
			moveItem.ReturnNewItemIds = true;
			moveItem.ToFolderId = new TargetFolderIdType();
			moveItem.ToFolderId.Item = destFolder;
			return m_mailbox.MoveItem(moveItem);
		}

		/// <summary>
		/// Copies one item. Any class other than success, warnings included, is traced and yields
		/// false rather than an exception.
		/// </summary>
		private bool CopyItemTo(ItemIdType item, FolderIdType toFolder) {
			CopyItemType copyFolder = new CopyItemType();
			copyFolder.ItemIds = new ItemIdType[1];
			copyFolder.ItemIds[0] = item;
			copyFolder.ToFolderId = new TargetFolderIdType();
			copyFolder.ToFolderId.Item = toFolder;

			CopyItemResponseType response = m_mailbox.CopyItem(copyFolder);
			ArrayOfResponseMessagesType arrOfResponseMessage = response.ResponseMessages;
			ResponseMessageType[] resMessage = arrOfResponseMessage.Items;
			foreach (ResponseMessageType rmt in resMessage) {
				if (rmt.ResponseClass != ResponseClassType.Success) {
					Trace.WriteLine(rmt.MessageText);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Copies one folder into toFolder. Unlike CopyItemTo, only the Error class counts as a
		/// failure, and it throws EswException.
		/// </summary>
		private bool CopyFolderTo(FolderIdType srcFolder, FolderIdType toFolder) {
			CopyFolderType copyFolder = new CopyFolderType();
			copyFolder.FolderIds = new FolderIdType[1];
			copyFolder.FolderIds[0] = srcFolder;
			copyFolder.ToFolderId = new TargetFolderIdType();
			copyFolder.ToFolderId.Item = toFolder;

			CopyFolderResponseType response = m_mailbox.CopyFolder(copyFolder);
			ArrayOfResponseMessagesType arrOfResponseMessage = response.ResponseMessages;
			ResponseMessageType[] resMessage = arrOfResponseMessage.Items;
			foreach (ResponseMessageType rmt in resMessage) {
				if (rmt.ResponseClass == ResponseClassType.Error) {
					throw new EswException(rmt.MessageText);
				}
			}

			return true;
		}

		/// <summary>
		/// Builds the same nineteen extended-property paths for FindItems, GetItem and
		/// GetAttachment: nine addressed by property tag and ten by property-set GUID plus numeric
		/// id. A new array is built on every call.
		/// </summary>
		private PathToExtendedFieldType[] GetAllPathToExtFldArray() {
			PathToExtendedFieldType[] result = new PathToExtendedFieldType[19];
			result[0] = GetPathToExtFld(4105, MapiPropertyTypeType.Binary);
			result[1] = GetPathToExtFld(16, MapiPropertyTypeType.SystemTime);
			result[2] = GetPathToExtFld(50, MapiPropertyTypeType.SystemTime);
			result[3] = GetPathToExtFld(72, MapiPropertyTypeType.SystemTime);
			result[4] = GetPathToExtFld(78, MapiPropertyTypeType.SystemTime);
			result[5] = GetPathToExtFld(85, MapiPropertyTypeType.SystemTime);
			result[6] = GetPathToExtFld(3591, MapiPropertyTypeType.Integer);
			result[7] = GetPathToExtFld(4224, MapiPropertyTypeType.Integer);
			result[8] = GetPathToExtFld(3098, MapiPropertyTypeType.String);
			result[9] = GetPathToExtFld("0006200A-0000-0000-C000-000000000046", 34560, MapiPropertyTypeType.String);
			result[10] = GetPathToExtFld("0006200A-0000-0000-C000-000000000046", 34566, MapiPropertyTypeType.SystemTime);
			result[11] = GetPathToExtFld("0006200A-0000-0000-C000-000000000046", 34568, MapiPropertyTypeType.SystemTime);
			result[12] = GetPathToExtFld("0006200A-0000-0000-C000-000000000046", 34567, MapiPropertyTypeType.Integer);
			result[13] = GetPathToExtFld("00062008-0000-0000-C000-000000000046", 34105, MapiPropertyTypeType.StringArray);
			result[14] = GetPathToExtFld("0006200E-0000-0000-C000-000000000046", 35584, MapiPropertyTypeType.Integer);
			result[15] = GetPathToExtFld("0006200E-0000-0000-C000-000000000046", 35586, MapiPropertyTypeType.Integer);
			result[16] = GetPathToExtFld("0006200E-0000-0000-C000-000000000046", 35587, MapiPropertyTypeType.Integer);
			result[17] = GetPathToExtFld("0006200E-0000-0000-C000-000000000046", 35588, MapiPropertyTypeType.Integer);
			result[18] = GetPathToExtFld("0006200E-0000-0000-C000-000000000046", 35589, MapiPropertyTypeType.Integer);
			return result;
		}

		/// <summary>
		/// The tag is sent as its decimal string, so 4105 becomes "4105".
		/// </summary>
		private PathToExtendedFieldType GetPathToExtFld(int tag, MapiPropertyTypeType type) {
			PathToExtendedFieldType result = new PathToExtendedFieldType();
			result.PropertyTag = Convert.ToString(tag);
			result.PropertyType = type;
			return result;
		}

		private PathToExtendedFieldType GetPathToExtFld(string guid, string name, MapiPropertyTypeType type) {
			PathToExtendedFieldType result = new PathToExtendedFieldType();
			result.PropertySetId = guid;
			result.PropertyName = name;
			result.PropertyType = type;
			return result;
		}

		/// <summary>
		/// PropertyIdSpecified must be set; otherwise the XML serializer leaves PropertyId out and
		/// the path would name only the property set.
		/// </summary>
		private PathToExtendedFieldType GetPathToExtFld(string guid, int id, MapiPropertyTypeType type) {
			PathToExtendedFieldType result = new PathToExtendedFieldType();
			result.PropertySetId = guid;
			result.PropertyId = id;
			result.PropertyIdSpecified = true;
			result.PropertyType = type;
			return result;
		}

		/// <summary>
		/// Turns a bare folder id into one that carries the current change key, by fetching the
		/// folder with the IdOnly shape. Errors, whether reported by the server or thrown, are
		/// traced and give null.
		/// </summary>
		private FolderIdType GetFullFolderID(string folderID) {
			try {
				GetFolderType gft = new GetFolderType();
				gft.FolderIds = new BaseFolderIdType[1];
				FolderIdType folderIDT = new FolderIdType();
				folderIDT.Id = folderID;
				gft.FolderIds[0] = folderIDT;
				gft.FolderShape = new FolderResponseShapeType();
				gft.FolderShape.BaseShape = DefaultShapeNamesType.IdOnly;
				GetFolderResponseType res = m_mailbox.GetFolder(gft);
				if (res.ResponseMessages.Items[0].ResponseClass == ResponseClassType.Error) {
					Trace.WriteLine("[ERROR] GetFullFolderID: {0}", folderID);
					return null;
				}
				else {
					FolderInfoResponseMessageType fir = (FolderInfoResponseMessageType)res.ResponseMessages.Items[0];
					FolderType fet = (FolderType)fir.Folders[0];
					folderIDT.ChangeKey = fet.FolderId.ChangeKey;

					return folderIDT;
				}
			}
			catch (Exception exc) {
				Trace.WriteLine("[ERROR] GetFullFolderID: {0}", exc.Message);
				return null;
			}
		}

		//получает id папки по ее пути: Mailbox(GUID)::\\path\\folder_name::folder_type
		//Возможные folder_type: IPF.Note(Mail), IPF.Appointment(Calendar), IPF.Contact(Contacts), IPF.Task(Task), IPF.Journal, IPF.StickyNote
		private string GetFolderIdByPath(string szFolderPath) {
			if (szFolderPath == null) {
				return null;
			}

			if (szFolderPath.Substring(0, 2).CompareTo("//") == 0) {
				szFolderPath = szFolderPath.Substring(2);
			}

			string[] arrFolders = szFolderPath.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries);
			string szPFId = null;
			BaseFolderType folder = null;

			String[] fFT = new String[2];
			for (int i = 0; i < arrFolders.GetLength(0); ++i)
			{
				if (szPFId == null) {
					// GetConnectionFolderId runs once per call, for the first segment, and also
					// refreshes the mailbox GUID and the server version.
					szPFId = GetConnectionFolderId();
				}

				fFT = arrFolders[i].Split(new string[] { "::" }, StringSplitOptions.None);		//[0] folderName, [1] folder type
				// A segment without exactly one "::" separator throws EswBadXMLException.
				if (fFT.Length != 2) {
					throw new EswBadXMLException(string.Format("Bad ItemPath: {0}", szFolderPath)); ;
				}

				folder = GetFolderByName(szPFId, fFT[0]);
				if (folder == null) {
					// CreateFolder may rename the folder with a suffix, and later segments are
					// placed under the id it actually returns.
					szPFId = CreateFolder(szPFId, ref fFT[0], fFT[1]);
					if (OnFolderCreate != null)
						OnFolderCreate();
					continue;
				}
				else {
					szPFId = folder.FolderId.Id;
				}
			}
			return szPFId;
		}

		/// <summary>
		/// Looks among the direct children for a display name equal to szFolderName, ignoring case;
		/// FullString mode means whole-name equality, not a substring match. Returns the first hit.
		/// No match, a failed response or a missing binding all return null, which
		/// GetFolderIdByPath takes as its cue to create the folder.
		/// </summary>
		private BaseFolderType GetFolderByName(string szParentFolderId, string szFolderName) {
			if (m_mailbox == null || szFolderName == null) {
				return null;
			}

			FolderIdType[] parentFolderIds = new FolderIdType[1];
			parentFolderIds[0] = new FolderIdType();
			parentFolderIds[0].Id = szParentFolderId;

			FolderResponseShapeType folderShape = new FolderResponseShapeType();
			folderShape.BaseShape = DefaultShapeNamesType.AllProperties;

			PathToUnindexedFieldType fieldURI = new PathToUnindexedFieldType();
			fieldURI.FieldURI = UnindexedFieldURIType.folderDisplayName;
			ConstantValueType constValue = new ConstantValueType();
			constValue.Value = szFolderName;
			FieldURIOrConstantType constOrURI = new FieldURIOrConstantType();
			constOrURI.Item = constValue;
			ContainsExpressionType containsExpr = new ContainsExpressionType();
			containsExpr.Constant = constValue;
			containsExpr.Item = fieldURI;
			containsExpr.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
			containsExpr.ContainmentComparisonSpecified = true;
			containsExpr.ContainmentMode = ContainmentModeType.FullString;
			containsExpr.ContainmentModeSpecified = true;

			RestrictionType restriction = new RestrictionType();
			restriction.Item = containsExpr;

			FindFolderType findFolder = new FindFolderType();
			findFolder.Traversal = FolderQueryTraversalType.Shallow;
			findFolder.ParentFolderIds = parentFolderIds;
			findFolder.FolderShape = folderShape;
			findFolder.Restriction = restriction;

			FindFolderResponseType response = m_mailbox.FindFolder(findFolder);
			ResponseMessageType resMsg = response.ResponseMessages.Items[0];
			if (resMsg.ResponseClass == ResponseClassType.Success) {
				BaseFolderType[] findFolderResult = ((FindFolderResponseMessageType)response.ResponseMessages.Items[0]).RootFolder.Folders;
				if (findFolderResult.GetLength(0) > 0)
					return findFolderResult[0];
				else
					return null;
			}
			else {
				return null;
			}
		}

		/// <summary>
		/// Maps a failed response to an exception type. The four wrong-folder-type codes become
		/// EswBadDestinationException; every other code, and a response with no code, becomes
		/// EswBadItemException. Each carries the server's message text.
		/// </summary>
		private System.Exception GetException(ResponseMessageType responseMessage) {
			if (!responseMessage.ResponseCodeSpecified) {
				return new EswBadItemException(responseMessage.MessageText);
			}

			switch (responseMessage.ResponseCode) {

			case ResponseCodeType.ErrorCannotCreateCalendarItemInNonCalendarFolder:
			case ResponseCodeType.ErrorCannotCreateContactInNonContactFolder:
			case ResponseCodeType.ErrorCannotCreatePostItemInNonMailFolder:
			case ResponseCodeType.ErrorCannotCreateTaskInNonTaskFolder:
				return new EswBadDestinationException(responseMessage.MessageText);
			default:
				return new EswBadItemException(responseMessage.MessageText);
			}
		}

		/// <summary>
		/// Finds an item again without its id. Items created at or after the source item's creation
		/// time are listed, and the first whose Size and Subject both equal the source item's is
		/// returned, or null if none matches.
		/// </summary>
		private ItemIdType FindOneItem(string parentFolderID, ItemType item) {
			FindItemType findItem = new FindItemType();
			findItem.Traversal = ItemQueryTraversalType.Shallow;

			ItemResponseShapeType itemShape = new ItemResponseShapeType();
			itemShape.BaseShape = DefaultShapeNamesType.AllProperties;
			findItem.ItemShape = itemShape;

			FolderIdType parentFolderIdType = new FolderIdType();
			parentFolderIdType.Id = parentFolderID;
			findItem.ParentFolderIds = new BaseFolderIdType[1];
			findItem.ParentFolderIds[0] = parentFolderIdType;

			RestrictionType restriction = new RestrictionType();
			PathToUnindexedFieldType path = new PathToUnindexedFieldType();
			path.FieldURI = UnindexedFieldURIType.itemDateTimeCreated;
			FieldURIOrConstantType constant = new FieldURIOrConstantType();
			// The creation time is sent in UTC, whole seconds only. The format drops fractions, so
			// 10:15:30.7 becomes 10:15:30Z and the bound is never later than the item's own
			// creation time.
			constant.Item = new ConstantValueType();
			(constant.Item as ConstantValueType).Value = item.DateTimeCreated.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
			IsGreaterThanOrEqualToType greaterThan = new IsGreaterThanOrEqualToType();
			greaterThan.Item = path;
			greaterThan.FieldURIOrConstant = constant;
			restriction.Item = greaterThan;

			findItem.Restriction = restriction;

			FindItemResponseType response = m_mailbox.FindItem(findItem);
			foreach (ResponseMessageType responseMessage in response.ResponseMessages.Items) {
				FindItemResponseMessageType findItemResponseMessage = (FindItemResponseMessageType)responseMessage;
				if (findItemResponseMessage.ResponseClass == ResponseClassType.Success) {
					ArrayOfRealItemsType arrItems = (ArrayOfRealItemsType)findItemResponseMessage.RootFolder.Item;

					if (arrItems.Items != null) {
						foreach (ItemType foundItem in arrItems.Items) {
							if (foundItem.Size == item.Size && foundItem.Subject == item.Subject) {
								return foundItem.ItemId;
							}
						}
					}
				}
				else {
					throw new EswException(findItemResponseMessage.MessageText);
				}
			}

			return null;
		}

		
	}	//ESMailboxManager
}
