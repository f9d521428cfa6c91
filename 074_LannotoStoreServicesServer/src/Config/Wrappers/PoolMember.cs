using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Services.Server.Config.Wrappers
{
	/// <summary>
	/// Records a backup location's membership in a pool as a priority, keyed by the location's
	/// Guid. Its single shared comparer matches on both Id and Priority.
	/// </summary>
	public class PoolMember : GuidIdentified
	{
		#region Public Class: FullComparer

		/// <summary>
		/// Some predefined comparers so we don't have to write this multiple times.
		/// </summary>
		public class FullComparer : IEqualityComparer<PoolMember>
		{
			public static readonly FullComparer Instance = new FullComparer();

			private FullComparer()
			{

			}

			public bool Equals(PoolMember x, PoolMember y)
			{
				if (x == y)
				{
					return true;
				}
				if (x == null || y == null)
				{
					return false;
				}

				// The same location at a different priority counts as a different member.
				return object.Equals(x.Id, y.Id)
					&& object.Equals(x.Priority, y.Priority);
			}

			public int GetHashCode(PoolMember obj)
			{
				return obj.Id.GetHashCode()
					^ obj.Priority.GetHashCode();
			}
		}

		#endregion

		#region Public Class: Fields

		public int Priority;

		#endregion

		#region Pubilc Class: Properties

		/// <summary>
		/// Just for semantic's sake.
		/// </summary>
		public Guid BackupLocationId
		{
			// This is an alias for the inherited Id: reading or writing BackupLocationId reads or
			// writes Id itself, so the two never differ.
			get { return this.Id; }
			set { this.Id = value; }
		}

		#endregion

		#region Public Class: Methods

		public override string ToString()
		{
			return String.Format("{0} {1}", base.ToString(), this.Priority);
		}

		#endregion
	}
}
