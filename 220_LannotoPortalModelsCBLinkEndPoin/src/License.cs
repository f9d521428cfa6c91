using System;

namespace Lannoto.PortalModels.CBLink.EndPoint
{
	public class License
    {
		public string UniqueID;
		public string VersionCode;
		public KeyEdition Edition;
		/// <summary>
		/// Null means the license carries no expiry date.
		/// </summary>
		public Nullable<DateTime> ExpiresOn;

        /// <summary>
        /// license Qty
        /// </summary>
        public string Qty;

        public int free_ep_limit;
    }

    public enum KeyEdition
	{
		// The value zero is reserved for the unknown value.
		LANNOTO_ENDPOINTBACKUP_UNKNOWN = 0,

		LANNOTO_ENDPOINTBACKUP_MSP = 1,
		/// <summary>
		/// Numeric values are exchanged with the portal, so existing numbers must not be
		/// reassigned.
		/// </summary>
		LANNOTO_FREE       = 2,
		Unknown = LANNOTO_ENDPOINTBACKUP_UNKNOWN,
		KeyEditionNas = 3,
		KeyEditionAdvanced = 4,
		Free = LANNOTO_FREE,
		Trial = 5
	}
}
