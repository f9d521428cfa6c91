namespace Lannoto.Services.UserInterface.Interface.Dto
{
	// The order of the columns must match the order of the column defitions
	public enum FileLevelRestoreColumn
	{
		/// <summary>
		/// Values are numbered by position, so the order must follow the column definitions.
		/// </summary>
		Name,
		Size,
		LastModified
	}
}
