/*
 * Maps a virtual machine configuration object to JSON and back through System.Text.Json
 * attributes. Every fixed key has its own typed property: enum-valued keys are wrapped in
 * LenientEnum, and flag keys use JsonBoolConverter. Indexed keys such as "net0" or "scsi3" are not
 * declared here. They stay in the base class's OtherElements and are reached through
 * NumberedProperty views that are built on first read and then cached. RenderTo flattens the
 * object into a name-to-value dictionary for display or comparison, then lets the base class add
 * its own entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

// ReSharper disable InconsistentNaming

namespace Lannoto.Providers.Proxmox.Model.Pve
{
	public sealed partial class VmConfig : JsonModelObject
	{
		/// <summary>
		/// Backing cache for Hostpci_n. It stays null until the getter first runs; every later read
		/// returns the same instance. The fields below follow the same pattern, one per numbered
		/// key family.
		/// </summary>
		private NumberedProperty<string> _Hostpci_n;

		private NumberedProperty<string> _Ide_n;

		private NumberedProperty<string> _Ipconfig_n;

		private NumberedProperty<string> _Net_n;

		private NumberedProperty<string> _Numa_n;

		private NumberedProperty<string> _Parallel_n;

		private NumberedProperty<string> _Sata_n;

		private NumberedProperty<string> _Scsi_n;

		private NumberedProperty<string> _Serial_n;

		private NumberedProperty<string> _Unused_n;

		private NumberedProperty<string> _Usb_n;

		private NumberedProperty<string> _Virtio_n;

		/// <summary>
		/// JsonStringEnumMemberName sets the exact wire string that JsonStringEnumConverter reads
		/// and writes for each member. C# names can differ in case and punctuation, for example
		/// "x86_64" maps to X86_64.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum ArchEnum
		{
			[JsonStringEnumMemberName("x86_64")]
			X86_64,
			[JsonStringEnumMemberName("aarch64")]
			Aarch64
		}

		/// <summary>
		/// Wire values are lowercase, such as "ovmf", so the member-name attributes are needed: the
		/// converter alone would write "Ovmf".
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum BiosEnum
		{
			[JsonStringEnumMemberName("seabios")]
			Seabios,
			[JsonStringEnumMemberName("ovmf")]
			Ovmf
		}

		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum CitypeEnum
		{
			[JsonStringEnumMemberName("configdrive2")]
			Configdrive2,
			[JsonStringEnumMemberName("nocloud")]
			Nocloud,
			[JsonStringEnumMemberName("opennebula")]
			Opennebula
		}

		/// <summary>
		/// Two wire values are the digit strings "2" and "1024". C# identifiers cannot start with a
		/// digit, so the members carry a Num_ prefix. The attribute restores the plain "2" or
		/// "1024" on the wire, so the values travel as strings, not JSON numbers.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum HugepagesEnum
		{
			[JsonStringEnumMemberName("any")]
			Any,
			[JsonStringEnumMemberName("2")]
			Num_2,
			[JsonStringEnumMemberName("1024")]
			Num_1024
		}

		/// <summary>
		/// Hyphenated layout codes are folded into PascalCase members, for example "pt-br" maps to
		/// PtBr and "fr-ca" maps to FrCa. Adding a layout needs both a member and its attribute.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum KeyboardEnum
		{
			[JsonStringEnumMemberName("de")]
			De,
			[JsonStringEnumMemberName("de-ch")]
			DeCh,
			[JsonStringEnumMemberName("da")]
			Da,
			[JsonStringEnumMemberName("en-gb")]
			EnGb,
			[JsonStringEnumMemberName("en-us")]
			EnUs,
			[JsonStringEnumMemberName("es")]
			Es,
			[JsonStringEnumMemberName("fi")]
			Fi,
			[JsonStringEnumMemberName("fr")]
			Fr,
			[JsonStringEnumMemberName("fr-be")]
			FrBe,
			[JsonStringEnumMemberName("fr-ca")]
			FrCa,
			[JsonStringEnumMemberName("fr-ch")]
			FrCh,
			[JsonStringEnumMemberName("hu")]
			Hu,
			[JsonStringEnumMemberName("is")]
			Is,
			[JsonStringEnumMemberName("it")]
			It,
			[JsonStringEnumMemberName("ja")]
			Ja,
			[JsonStringEnumMemberName("lt")]
			Lt,
			[JsonStringEnumMemberName("mk")]
			Mk,
			[JsonStringEnumMemberName("nl")]
			Nl,
			[JsonStringEnumMemberName("no")]
			No,
			[JsonStringEnumMemberName("pl")]
			Pl,
			[JsonStringEnumMemberName("pt")]
			Pt,
			[JsonStringEnumMemberName("pt-br")]
			PtBr,
			[JsonStringEnumMemberName("sv")]
			Sv,
			[JsonStringEnumMemberName("sl")]
			Sl,
			[JsonStringEnumMemberName("tr")]
			Tr
		}

		/// <summary>
		/// Hyphenated lock names follow the same folding, for example "snapshot-delete" maps to
		/// SnapshotDelete.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum LockEnum
		{
			[JsonStringEnumMemberName("backup")]
			Backup,
			[JsonStringEnumMemberName("clone")]
			Clone,
			[JsonStringEnumMemberName("create")]
			Create,
			[JsonStringEnumMemberName("migrate")]
			Migrate,
			[JsonStringEnumMemberName("rollback")]
			Rollback,
			[JsonStringEnumMemberName("snapshot")]
			Snapshot,
			[JsonStringEnumMemberName("snapshot-delete")]
			SnapshotDelete,
			[JsonStringEnumMemberName("suspending")]
			Suspending,
			[JsonStringEnumMemberName("suspended")]
			Suspended
		}

		/// <summary>
		/// The members mirror the wire strings one to one, so only the casing differs, for example
		/// "win10" maps to Win10.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum OstypeEnum
		{
			[JsonStringEnumMemberName("other")]
			Other,
			[JsonStringEnumMemberName("wxp")]
			Wxp,
			[JsonStringEnumMemberName("w2k")]
			W2k,
			[JsonStringEnumMemberName("w2k3")]
			W2k3,
			[JsonStringEnumMemberName("w2k8")]
			W2k8,
			[JsonStringEnumMemberName("wvista")]
			Wvista,
			[JsonStringEnumMemberName("win7")]
			Win7,
			[JsonStringEnumMemberName("win8")]
			Win8,
			[JsonStringEnumMemberName("win10")]
			Win10,
			[JsonStringEnumMemberName("win11")]
			Win11,
			[JsonStringEnumMemberName("l24")]
			L24,
			[JsonStringEnumMemberName("l26")]
			L26,
			[JsonStringEnumMemberName("solaris")]
			Solaris
		}

		/// <summary>
		/// Controller names with hyphens fold into PascalCase, for example "virtio-scsi-single"
		/// maps to VirtioScsiSingle.
		/// </summary>
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public enum ScsihwEnum
		{
			[JsonStringEnumMemberName("lsi")]
			Lsi,
			[JsonStringEnumMemberName("lsi53c810")]
			Lsi53c810,
			[JsonStringEnumMemberName("virtio-scsi-pci")]
			VirtioScsiPci,
			[JsonStringEnumMemberName("virtio-scsi-single")]
			VirtioScsiSingle,
			[JsonStringEnumMemberName("megasas")]
			Megasas,
			[JsonStringEnumMemberName("pvscsi")]
			Pvscsi
		}

		/// <summary>
		/// The only scalar that RenderTo writes with the indexer instead of AddOptional, so its key
		/// is present in the rendered dictionary even when the value is null.
		/// </summary>
		[JsonPropertyName("digest")]
		public string Digest { get; set; }

		/// <summary>
		/// Flag keys use JsonBoolConverter instead of the default bool handling. A null value means
		/// the key was absent from the JSON.
		/// </summary>
		[JsonPropertyName("acpi")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Acpi { get; set; }

		[JsonPropertyName("affinity")]
		public string Affinity { get; set; }

		[JsonPropertyName("agent")]
		public string Agent { get; set; }

		[JsonPropertyName("amd-sev")]
		public string AmdSev { get; set; }

		/// <summary>
		/// Nullable wrapper: null when the "arch" key is missing. Otherwise it holds whatever
		/// LenientEnum made of the string.
		/// </summary>
		[JsonPropertyName("arch")]
		public LenientEnum<ArchEnum>? Arch { get; set; }

		[JsonPropertyName("args")]
		public string Args { get; set; }

		[JsonPropertyName("audio0")]
		public string Audio0 { get; set; }

		[JsonPropertyName("autostart")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Autostart { get; set; }

		/// <summary>
		/// Numeric keys are long? so that a missing key (null) can be told apart from an explicit
		/// 0.
		/// </summary>
		[JsonPropertyName("balloon")]
		public long? Balloon { get; set; }

		[JsonPropertyName("bios")]
		public LenientEnum<BiosEnum>? Bios { get; set; }

		[JsonPropertyName("boot")]
		public string Boot { get; set; }

		[JsonPropertyName("bootdisk")]
		public string Bootdisk { get; set; }

		[JsonPropertyName("cdrom")]
		public string Cdrom { get; set; }

		[JsonPropertyName("cicustom")]
		public string Cicustom { get; set; }

		[JsonPropertyName("cipassword")]
		public string Cipassword { get; set; }

		[JsonPropertyName("citype")]
		public LenientEnum<CitypeEnum>? Citype { get; set; }

		[JsonPropertyName("ciupgrade")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Ciupgrade { get; set; }

		[JsonPropertyName("ciuser")]
		public string Ciuser { get; set; }

		[JsonPropertyName("cores")]
		public long? Cores { get; set; }

		[JsonPropertyName("cpu")]
		public string Cpu { get; set; }

		/// <summary>
		/// Declared double? rather than long?, so fractional limits such as 0.5 deserialize without
		/// loss.
		/// </summary>
		[JsonPropertyName("cpulimit")]
		public double? Cpulimit { get; set; }

		[JsonPropertyName("cpuunits")]
		public long? Cpuunits { get; set; }

		[JsonPropertyName("description")]
		public string Description { get; set; }

		[JsonPropertyName("efidisk0")]
		public string Efidisk0 { get; set; }

		[JsonPropertyName("freeze")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Freeze { get; set; }

		[JsonPropertyName("hookscript")]
		public string Hookscript { get; set; }

		[JsonPropertyName("hotplug")]
		public string Hotplug { get; set; }

		[JsonPropertyName("hugepages")]
		public LenientEnum<HugepagesEnum>? Hugepages { get; set; }

		[JsonPropertyName("ivshmem")]
		public string Ivshmem { get; set; }

		[JsonPropertyName("keephugepages")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Keephugepages { get; set; }

		[JsonPropertyName("keyboard")]
		public LenientEnum<KeyboardEnum>? Keyboard { get; set; }

		[JsonPropertyName("kvm")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Kvm { get; set; }

		[JsonPropertyName("localtime")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Localtime { get; set; }

		[JsonPropertyName("lock")]
		public LenientEnum<LockEnum>? Lock { get; set; }

		[JsonPropertyName("machine")]
		public string Machine { get; set; }

		/// <summary>
		/// Kept as a string, unlike the other sizing keys such as Balloon or Cores, so any format
		/// inside the value passes through unparsed.
		/// </summary>
		[JsonPropertyName("memory")]
		public string Memory { get; set; }

		/// <summary>
		/// Property names with underscores copy the wire key, because JsonPropertyName binds
		/// "migrate_downtime" exactly.
		/// </summary>
		[JsonPropertyName("migrate_downtime")]
		public double? Migrate_downtime { get; set; }

		[JsonPropertyName("migrate_speed")]
		public long? Migrate_speed { get; set; }

		[JsonPropertyName("name")]
		public string Name { get; set; }

		[JsonPropertyName("nameserver")]
		public string Nameserver { get; set; }

		/// <summary>
		/// Plain "numa" flag. It is separate from the indexed "numa0", "numa1", … entries, which
		/// stay in OtherElements and are read through Numa_n.
		/// </summary>
		[JsonPropertyName("numa")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Numa { get; set; }

		[JsonPropertyName("onboot")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Onboot { get; set; }

		[JsonPropertyName("ostype")]
		public LenientEnum<OstypeEnum>? Ostype { get; set; }

		[JsonPropertyName("protection")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Protection { get; set; }

		[JsonPropertyName("reboot")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Reboot { get; set; }

		[JsonPropertyName("rng0")]
		public string Rng0 { get; set; }

		[JsonPropertyName("scsihw")]
		public LenientEnum<ScsihwEnum>? Scsihw { get; set; }

		[JsonPropertyName("searchdomain")]
		public string Searchdomain { get; set; }

		[JsonPropertyName("shares")]
		public long? Shares { get; set; }

		[JsonPropertyName("smbios1")]
		public string Smbios1 { get; set; }

		[JsonPropertyName("smp")]
		public long? Smp { get; set; }

		[JsonPropertyName("sockets")]
		public long? Sockets { get; set; }

		[JsonPropertyName("spice_enhancements")]
		public string Spice_enhancements { get; set; }

		[JsonPropertyName("sshkeys")]
		public string Sshkeys { get; set; }

		[JsonPropertyName("startdate")]
		public string Startdate { get; set; }

		[JsonPropertyName("startup")]
		public string Startup { get; set; }

		[JsonPropertyName("tablet")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Tablet { get; set; }

		[JsonPropertyName("tags")]
		public string Tags { get; set; }

		[JsonPropertyName("tdf")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Tdf { get; set; }

		[JsonPropertyName("template")]
		[JsonConverter(typeof(JsonBoolConverter))]
		public bool? Template { get; set; }

		[JsonPropertyName("tpmstate0")]
		public string Tpmstate0 { get; set; }

		[JsonPropertyName("vcpus")]
		public long? Vcpus { get; set; }

		[JsonPropertyName("vga")]
		public string Vga { get; set; }

		[JsonPropertyName("vmgenid")]
		public string Vmgenid { get; set; }

		[JsonPropertyName("vmstatestorage")]
		public string Vmstatestorage { get; set; }

		[JsonPropertyName("watchdog")]
		public string Watchdog { get; set; }

		/// <summary>
		/// JsonIgnore keeps the serializer from writing this view as a key of its own. The data it
		/// exposes already lives in base.OtherElements, and the view wraps that collection together
		/// with the prefix "hostpci". The instance is created once on first read and reused
		/// afterwards.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Hostpci_n
		{
			get
			{
				if (_Hostpci_n == null)
				{
					_Hostpci_n = new NumberedProperty<string>("hostpci", base.OtherElements);
				}
				return _Hostpci_n;
			}
		}

		/// <summary>
		/// Same lazy construction, with the prefix "ide". Together with "sata", "scsi" and
		/// "virtio", this family also matches PertinentDevicePattern in the extension part.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Ide_n
		{
			get
			{
				if (_Ide_n == null)
				{
					_Ide_n = new NumberedProperty<string>("ide", base.OtherElements);
				}
				return _Ide_n;
			}
		}

		/// <summary>
		/// Prefix "ipconfig", built and cached on first read like the other numbered views.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Ipconfig_n
		{
			get
			{
				if (_Ipconfig_n == null)
				{
					_Ipconfig_n = new NumberedProperty<string>("ipconfig", base.OtherElements);
				}
				return _Ipconfig_n;
			}
		}

		/// <summary>
		/// Prefix "net". The view is created on first read, including the read RenderTo makes when
		/// it checks for entries.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Net_n
		{
			get
			{
				if (_Net_n == null)
				{
					_Net_n = new NumberedProperty<string>("net", base.OtherElements);
				}
				return _Net_n;
			}
		}

		/// <summary>
		/// Prefix "numa". This covers only the indexed entries; the bare "numa" key binds to the
		/// Numa flag instead.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Numa_n
		{
			get
			{
				if (_Numa_n == null)
				{
					_Numa_n = new NumberedProperty<string>("numa", base.OtherElements);
				}
				return _Numa_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Parallel_n
		{
			get
			{
				if (_Parallel_n == null)
				{
					_Parallel_n = new NumberedProperty<string>("parallel", base.OtherElements);
				}
				return _Parallel_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Sata_n
		{
			get
			{
				if (_Sata_n == null)
				{
					_Sata_n = new NumberedProperty<string>("sata", base.OtherElements);
				}
				return _Sata_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Scsi_n
		{
			get
			{
				if (_Scsi_n == null)
				{
					_Scsi_n = new NumberedProperty<string>("scsi", base.OtherElements);
				}
				return _Scsi_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Serial_n
		{
			get
			{
				if (_Serial_n == null)
				{
					_Serial_n = new NumberedProperty<string>("serial", base.OtherElements);
				}
				return _Serial_n;
			}
		}

		/// <summary>
		/// Prefix "unused". These entries do not match PertinentDevicePattern, so
		/// GetPertinentDevices never returns them.
		/// </summary>
		[JsonIgnore]
		public NumberedProperty<string> Unused_n
		{
			get
			{
				if (_Unused_n == null)
				{
					_Unused_n = new NumberedProperty<string>("unused", base.OtherElements);
				}
				return _Unused_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Usb_n
		{
			get
			{
				if (_Usb_n == null)
				{
					_Usb_n = new NumberedProperty<string>("usb", base.OtherElements);
				}
				return _Usb_n;
			}
		}

		[JsonIgnore]
		public NumberedProperty<string> Virtio_n
		{
			get
			{
				if (_Virtio_n == null)
				{
					_Virtio_n = new NumberedProperty<string>("virtio", base.OtherElements);
				}
				return _Virtio_n;
			}
		}

		/// <summary>
		/// Fills props with keys taken from the C# property names, not the wire keys, so
		/// "migrate_downtime" appears as "Migrate_downtime". Calling it also creates any
		/// NumberedProperty caches that were not yet built, because each getter is read here.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			// Indexer assignment: it adds the key or overwrites an existing entry, and it writes
			// even when Digest is null.
			props["Digest"] = Digest;
			// The remaining scalars go through AddOptional in declaration order. They are passed
			// as nullable values, so whether null entries appear depends on AddOptional.
			props.AddOptional("Acpi", Acpi);
			props.AddOptional("Affinity", Affinity);
			props.AddOptional("Agent", Agent);
			props.AddOptional("AmdSev", AmdSev);
			props.AddOptional("Arch", Arch);
			props.AddOptional("Args", Args);
			props.AddOptional("Audio0", Audio0);
			props.AddOptional("Autostart", Autostart);
			props.AddOptional("Balloon", Balloon);
			props.AddOptional("Bios", Bios);
			props.AddOptional("Boot", Boot);
			props.AddOptional("Bootdisk", Bootdisk);
			props.AddOptional("Cdrom", Cdrom);
			props.AddOptional("Cicustom", Cicustom);
			props.AddOptional("Cipassword", Cipassword);
			props.AddOptional("Citype", Citype);
			props.AddOptional("Ciupgrade", Ciupgrade);
			props.AddOptional("Ciuser", Ciuser);
			props.AddOptional("Cores", Cores);
			props.AddOptional("Cpu", Cpu);
			props.AddOptional("Cpulimit", Cpulimit);
			props.AddOptional("Cpuunits", Cpuunits);
			props.AddOptional("Description", Description);
			props.AddOptional("Efidisk0", Efidisk0);
			props.AddOptional("Freeze", Freeze);
			props.AddOptional("Hookscript", Hookscript);
			props.AddOptional("Hotplug", Hotplug);
			props.AddOptional("Hugepages", Hugepages);
			props.AddOptional("Ivshmem", Ivshmem);
			props.AddOptional("Keephugepages", Keephugepages);
			props.AddOptional("Keyboard", Keyboard);
			props.AddOptional("Kvm", Kvm);
			props.AddOptional("Localtime", Localtime);
			props.AddOptional("Lock", Lock);
			props.AddOptional("Machine", Machine);
			props.AddOptional("Memory", Memory);
			props.AddOptional("Migrate_downtime", Migrate_downtime);
			props.AddOptional("Migrate_speed", Migrate_speed);
			props.AddOptional("Name", Name);
			props.AddOptional("Nameserver", Nameserver);
			props.AddOptional("Numa", Numa);
			props.AddOptional("Onboot", Onboot);
			props.AddOptional("Ostype", Ostype);
			props.AddOptional("Protection", Protection);
			props.AddOptional("Reboot", Reboot);
			props.AddOptional("Rng0", Rng0);
			props.AddOptional("Scsihw", Scsihw);
			props.AddOptional("Searchdomain", Searchdomain);
			props.AddOptional("Shares", Shares);
			props.AddOptional("Smbios1", Smbios1);
			props.AddOptional("Smp", Smp);
			props.AddOptional("Sockets", Sockets);
			props.AddOptional("Spice_enhancements", Spice_enhancements);
			props.AddOptional("Sshkeys", Sshkeys);
			props.AddOptional("Startdate", Startdate);
			props.AddOptional("Startup", Startup);
			props.AddOptional("Tablet", Tablet);
			props.AddOptional("Tags", Tags);
			props.AddOptional("Tdf", Tdf);
			props.AddOptional("Template", Template);
			props.AddOptional("Tpmstate0", Tpmstate0);
			props.AddOptional("Vcpus", Vcpus);
			props.AddOptional("Vga", Vga);
			props.AddOptional("Vmgenid", Vmgenid);
			props.AddOptional("Vmstatestorage", Vmstatestorage);
			props.AddOptional("Watchdog", Watchdog);
			// Any() here is LINQ over the NumberedProperty. A family is rendered only when it
			// yields at least one element, so a config with no hostpci entries adds no "Hostpci_n"
			// key.
			if (Hostpci_n.Any())
			{
				props["Hostpci_n"] = Hostpci_n;
			}
			if (Ide_n.Any())
			{
				props["Ide_n"] = Ide_n;
			}
			if (Ipconfig_n.Any())
			{
				props["Ipconfig_n"] = Ipconfig_n;
			}
			if (Net_n.Any())
			{
				props["Net_n"] = Net_n;
			}
			if (Numa_n.Any())
			{
				props["Numa_n"] = Numa_n;
			}
			if (Parallel_n.Any())
			{
				props["Parallel_n"] = Parallel_n;
			}
			if (Sata_n.Any())
			{
				props["Sata_n"] = Sata_n;
			}
			if (Scsi_n.Any())
			{
				props["Scsi_n"] = Scsi_n;
			}
			if (Serial_n.Any())
			{
				props["Serial_n"] = Serial_n;
			}
			if (Unused_n.Any())
			{
				props["Unused_n"] = Unused_n;
			}
			if (Usb_n.Any())
			{
				props["Usb_n"] = Usb_n;
			}
			if (Virtio_n.Any())
			{
				props["Virtio_n"] = Virtio_n;
			}
			// Runs after this class's entries are written, so the base class adds its own entries
			// last.
			base.RenderTo(props);
		}
	}
}
