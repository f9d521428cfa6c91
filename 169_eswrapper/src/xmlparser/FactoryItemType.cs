/*
 * Maps an ItemTypesEnum value to a new, empty Exchange Web Services item object of the matching
 * concrete class. Note and Meeting both produce a MessageType, and any value not listed yields
 * null.
 */
using eswrapper.ExchangeWebServices;

namespace eswrapper.xmlparser
{
	#region FactoryItemType
	internal static class FactoryItemType
	{
		/// <summary>
		/// Create item type depend on type
		/// </summary>
		/// <param name="type">item type</param>
		/// <returns>ItemType object or null</returns>
		public static ExchangeWebServices.ItemType CreateItemType(ItemTypesEnum type)
		{
			// Stays null; only the default branch reaches the final return, so unlisted enum
			// values give null.
			ExchangeWebServices.ItemType newitem = null;
			switch (type)
			{
				case ItemTypesEnum.Appointment:
					return new CalendarItemType();
				case ItemTypesEnum.Contact:
					return new ContactItemType();
				// Note and Meeting share MessageType, so callers cannot tell them apart by the
				// returned object's class.
				case ItemTypesEnum.Note:
					return new MessageType();
				case ItemTypesEnum.Item:
					return new ItemType();
				case ItemTypesEnum.Task:
					return new TaskType();
				case ItemTypesEnum.Meeting:
					return new MessageType();
				case ItemTypesEnum.Post:
					return new PostItemType();
				default:
					break;
			}

			return newitem;
		}
	}
	#endregion
}
