/*
 * Constant names for the plugin, its deb file and version, and storage.
 */
using System;

namespace Lannoto.Providers.Proxmox.Opera
{
	public static class PluginSharedData
	{
		public const string PluginName = "libhse-vmb-pveplugin";
		/// <summary>
		/// The version in this file name and DebFileVersion are separate literals kept in step.
		/// </summary>
		public const string DebFileName = PluginName + "_2.1.0.0_all.deb";
		public static readonly Version DebFileVersion = new Version("2.1.0.0");

		public const string StorageType = "dorvilin-vmb";
		public const string StorageName = "dorvilin-vmb-store";
	}
}
