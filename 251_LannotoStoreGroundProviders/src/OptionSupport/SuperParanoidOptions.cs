/*
 * Stores the UTC instant until which super-paranoid mode stays on and moves it forward on request.
 * Validate requires the value to be UTC-kind and no earlier than the fixed default.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class SuperParanoidOptions : BaseOptions, Lannoto.Store.Contracts.OptionSupport.ISuperParanoidOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		public static readonly DateTime DefaultSuperParanoidEnabledUntil = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static readonly TimeSpan DefaultSuperParanoidInterval = TimeSpan.FromHours(36.0);

		private static readonly TimeSpan MinExtendInterval = TimeSpan.FromMinutes(15.0);

		[DataMember]
		public DateTime SuperParanoidEnabledUntil { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			SuperParanoidEnabledUntil = DefaultSuperParanoidEnabledUntil;
		}

		protected override void Validate()
		{
			base.Validate();
			CheckDateTimeKind(SuperParanoidEnabledUntil, "SuperParanoidEnabledUntil", DateTimeKind.Utc);
			CheckGreaterThanOrEqual(SuperParanoidEnabledUntil, DefaultSuperParanoidEnabledUntil, "SuperParanoidEnabledUntil");
		}

		public bool ExtendSuperParanoidEnabledUntil()
		{
			DateTime dateTime = DateTime.UtcNow + DefaultSuperParanoidInterval;
			// Extends only when the new deadline beats the stored one by more than 15 minutes. A
			// stored now+30h gives a candidate of now+36h, which is past now+30h15m, so it updates
			// and returns true. A stored now+35h50m gives now+36h, which is not past now+36h05m,
			// so it returns false.
			if (dateTime > SuperParanoidEnabledUntil + MinExtendInterval)
			{
				SuperParanoidEnabledUntil = dateTime;
				return true;
			}
			return false;
		}
	}
}
