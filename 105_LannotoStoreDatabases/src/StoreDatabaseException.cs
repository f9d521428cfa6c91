namespace Lannoto.Store.Databases {
	using Lannoto.Common.Error;
	using Lannoto.Store.Databases.Resource.Properties;
	using System;
	/// <summary>
	/// The key names a string in the Resources type, and the arguments fill that message.
	/// </summary>
	public class StoreDatabaseException : LannotoError {
		public StoreDatabaseException( string key, params string[] arguments ) : base( key, typeof( Resources ), arguments ) { }
		public StoreDatabaseException( string key, Exception innerException, params string[] arguments ) : base( key, typeof( Resources ), innerException, arguments ) { }
	}
}
