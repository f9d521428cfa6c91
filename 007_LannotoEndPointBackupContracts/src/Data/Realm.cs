/*
 * Links a realm id to its backup location and starts its Endpoints list empty.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class Realm
    {
		public Realm()
		{
			Endpoints = new List<string>();
		}

		public Guid Id { get; set; }
		public string BackupLocationId { get; set; }
		public List<string> Endpoints { get; set; }  // EntityIds
    }
}
