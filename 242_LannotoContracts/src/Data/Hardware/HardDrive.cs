/*
 * Holds descriptive text about one physical disk as plain string properties; nothing is validated
 * or converted, so Capacity and every other value stays exactly as assigned, null included.
 */
using System;
namespace Lannoto.Contracts.Data.Hardware
{
	public class HardDrive
	{
		public string Model
		{
			get;
			set;
		}

		public string Type
		{
			get;
			set;
		}

		public string DeviceId
		{
			get;
			set;
		}

		public string Interface
		{
			get;
			set;
		}

		public string Signature
		{
			get;
			set;
		}

		public string Capacity
		{
			get;
			set;
		}

		public string PName
		{
			get;
			set;
		}

		public string PSerial
		{
			get;
			set;
		}

		public string PModel
		{
			get;
			set;
		}

		public string PType
		{
			get;
			set;
		}

		public string Tag
		{
			get;
			set;
		}
	}
}
