/*
 * Builds, for one volume, a single extent map that marks each byte range as Zero, Clean or Dirty
 * by laying a QEMU dirty bitmap over the base allocation map of an NBD export. The public
 * constructor creates two VolumeExtents over the same export, one for the "base:allocation"
 * context and one for the bitmap context, and hands them to the internal constructor. That
 * constructor computes the map at once. Adjacent base extents are merged, Data ranges are
 * intersected with dirty extents and everything else becomes Zero. Clean space past an old,
 * smaller disk size is turned into Zero, and the result must cover the whole new size.
 * HasActiveAreas and ChangeRanges only read the finished map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Opera.Data;
using Lannoto.Providers.Ssh;
using MoreLinq.Extensions;

namespace Lannoto.Providers.Proxmox.Opera
{
	public sealed class VolumeInfo
	{
		public readonly PluginVolumeBackupInfo BackupInfo;
		public readonly string VolumeName;
		public readonly Extent<ComboStates>[] ComboExtents;
		public readonly string NbdExportUri;
		private readonly ITraceSource Tracer;

		private readonly VolumeExtents<BaseAllocationStates> _baseAllocationVolumeExtents;
		private readonly VolumeExtents<QemuDirtyBitmapStates> _dirtyVolumeExtents;


		/// <summary>
		/// The extent fields are assigned before CalcComboExtents runs because it reads them; on
		/// this path BackupInfo and NbdExportUri stay null.
		/// </summary>
		internal VolumeInfo(string volumeName, VolumeExtents<BaseAllocationStates> baseAllocationVolumeExtents, VolumeExtents<QemuDirtyBitmapStates> dirtyVolumeExtents,
			long newDiskSize, long? oldDiskSize, ITraceSource tracer)
		{
			Tracer = tracer;
			VolumeName = volumeName;
			_baseAllocationVolumeExtents = baseAllocationVolumeExtents;
			_dirtyVolumeExtents = dirtyVolumeExtents;
			ComboExtents = CalcComboExtents(newDiskSize, oldDiskSize);
			Tracer.Verbose($"Combo extents for {VolumeName} [{ComboExtents.Length} extent(s)]", ComboExtents, this);
		}


		public VolumeInfo(string volumeName, PluginVolumeBackupInfo backupInfo, NbdInfoList.NbdExport nbdExport, PluginVolumeInfo oldVolumeInfo, SshSession ssh, SshCommandProfile sshProfile, ITraceSource tracer)
			: this(volumeName,
				new VolumeExtents<BaseAllocationStates>(volumeName, nbdExport, "base:allocation", backupInfo.Size, BaseAllocationStates.Data, ssh, sshProfile, tracer),
				new VolumeExtents<QemuDirtyBitmapStates>(volumeName, nbdExport, "qemu:dirty-bitmap:" + backupInfo.BitmapName, backupInfo.Size, QemuDirtyBitmapStates.Dirty, ssh, sshProfile, tracer),
				backupInfo.Size, oldVolumeInfo?.Size, tracer)
		{
			BackupInfo = backupInfo;
			NbdExportUri = nbdExport.Uri;
		}


		/// <summary>
		/// Lazily folds consecutive extents whose categories normalize to the same value into one,
		/// keeping the first offset, summing lengths and OR-ing categories. For example, same-class
		/// extents 0..4096 and 4096..8192 give one extent at offset 0 with length 8192. Empty input
		/// yields nothing.
		/// </summary>
		private IEnumerable<Extent<BaseAllocationStates>> NormalizeBaseAllocationExtents(IEnumerable<Extent<BaseAllocationStates>> sourceExtents)
		{
			Extent<BaseAllocationStates> mergedExtent = null;
			foreach (Extent<BaseAllocationStates> extent in sourceExtents)
			{
				if (mergedExtent == null)
				{
					mergedExtent = extent;
					continue;
				}

				if (extent.Category.Normalize() == mergedExtent.Category.Normalize())
				{
					// The "(merged)" suffix is added only once, however many extents are folded
					// in.
					string description = mergedExtent.Description ?? mergedExtent.Category.ToString();
					mergedExtent = new Extent<BaseAllocationStates>
					{
						Category = mergedExtent.Category | extent.Category,
						Offset = mergedExtent.Offset,
						Length = mergedExtent.Length + extent.Length,

						Description = description.EndsWith("(merged)") ? description : description + " (merged)"
					};
				}
				else
				{
					yield return mergedExtent;
					mergedExtent = extent;
				}
			}

			if (mergedExtent != null)
			{
				yield return mergedExtent;
			}
		}


		private Extent<ComboStates>[] CalcComboExtents(long newDiskSize, long? oldDiskSize)
		{
			IEnumerable<Extent<BaseAllocationStates>> normalizedBaseAllocationExtents = NormalizeBaseAllocationExtents(_baseAllocationVolumeExtents.ResolvedExtents);
			Extent<QemuDirtyBitmapStates>[] dirtyExtents = _dirtyVolumeExtents.ResolvedExtents;
			var comboExtents = new List<Extent<ComboStates>>();

			int di = 0;

			foreach (Extent<BaseAllocationStates> baseExtent in normalizedBaseAllocationExtents)
			{
				// Only a category exactly equal to Data is intersected with the bitmap; any other
				// value becomes a Zero extent.
				switch (baseExtent.Category)
				{
					case BaseAllocationStates.Data:
						// Skips dirty extents that end at or before this base extent; di never
						// moves back because base extents arrive in ascending order.
						while (di < dirtyExtents.Length && dirtyExtents[di].NextOffset <= baseExtent.Offset)
						{
							di++;
						}

						// Emits each dirty extent clipped to the base extent. Example: base Data
						// 4096..12288, dirty Clean 0..8192 and Dirty 8192..16384 give Clean
						// 4096..8192, then Dirty 8192..12288. The second dirty extent runs past
						// the base, so the loop breaks and keeps di for the next base extent.
						while (di < dirtyExtents.Length && dirtyExtents[di].Offset < baseExtent.NextOffset)
						{
							var comboExtent = new Extent<ComboStates>
							{
								Offset = Math.Max(dirtyExtents[di].Offset, baseExtent.Offset),
								Description = dirtyExtents[di].Description,
								Category =
									dirtyExtents[di].Category switch
									{
										QemuDirtyBitmapStates.Clean => ComboStates.Clean,
										QemuDirtyBitmapStates.Dirty => ComboStates.Dirty,
										_ => throw new ArgumentOutOfRangeException($"Unrecognized type: {dirtyExtents[di]}")
									}
							};

							comboExtent.Length = Math.Min(dirtyExtents[di].NextOffset, baseExtent.NextOffset) - comboExtent.Offset;
							comboExtents.Add(comboExtent);

							if (dirtyExtents[di].NextOffset <= baseExtent.NextOffset)
							{
								di++;
							}
							else
							{
								break;
							}
						}

						break;

					default:
						comboExtents.Add(new Extent<ComboStates>()
						{
							Offset = baseExtent.Offset,
							Length = baseExtent.Length,
							Description = baseExtent.Description,
							Category = ComboStates.Zero
						});
						break;
				}
			}

			// A null oldDiskSize makes this comparison false, so a volume with no previous size is
			// not adjusted.
			if (oldDiskSize < newDiskSize)
			{
				FixComboExtentsForDiskExpand(comboExtents, oldDiskSize.Value);
			}


			// Tags any cover failure with the volume and map type, then rethrows with the original
			// stack.
			try
			{
				Extent.ValidateCover(comboExtents, 0, newDiskSize);
			}
			catch (Exception e)
			{
				e.Data["Volume"] = VolumeName;
				e.Data["MapType"] = "Combo";
				throw;
			}

			return comboExtents.ToArray();
		}

		/// <summary>
		/// Walks backward over extents ending past oldDiskSize. Clean extents wholly beyond it
		/// become Zero, and a Clean extent straddling it is split there. Example: old size 8192 and
		/// Clean 4096..12288 become Clean 4096..8192 "(truncated)" plus Zero 8192..12288.
		/// </summary>
		private void FixComboExtentsForDiskExpand(List<Extent<ComboStates>> combo, long oldDiskSize)
		{
			// Only joins an extent with its following neighbour, and only when their categories
			// are equal.
			void TryMergeConsecutiveExtents(int index)
			{
				if (index + 1 < combo.Count && combo[index].Category == combo[index + 1].Category)
				{
					combo[index].Length += combo[index + 1].Length;
					combo[index].Description += " + " + combo[index + 1].Description;
					combo.RemoveAt(index + 1);
				}
			}

			Tracer.Debug($"Adjusting extents due to disk resize of {VolumeName} from {oldDiskSize} to {BackupInfo?.Size}", this);
			int i;
			for (i = combo.Count - 1; i >= 0 && combo[i].NextOffset > oldDiskSize; i--)
			{
				if (combo[i].Category == ComboStates.Clean)
				{
					if (combo[i].Offset >= oldDiskSize)
					{
						// Disk was expanded meaning we have a new area outside of the old disk that must be zero'ed
						combo[i].Category = ComboStates.Zero;
						combo[i].Description = "zero (was " + combo[i].Description + ")";
						TryMergeConsecutiveExtents(i);
					}
					else
					{
						var zero = new Extent<ComboStates>
						{
							Offset = oldDiskSize,
							Length = combo[i].NextOffset - oldDiskSize,
							Description = "zero (split from " + combo[i].Description + ")",
							Category = ComboStates.Zero
						};

						combo.Insert(i + 1, zero);
						combo[i].Length -= zero.Length;
						combo[i].Description += " (truncated)";
						TryMergeConsecutiveExtents(i + 1);
					}
				}
				else
				{
					TryMergeConsecutiveExtents(i);
				}
			}

			// i is now the last extent ending at or before oldDiskSize; it may match the Zero
			// extent that follows it.
			if (i >= 0)
			{
				TryMergeConsecutiveExtents(i);
			}
		}


		public bool HasActiveAreas
		{
			// Any Clean extent returns false at once, and Dirty extents are skipped. The result is
			// true only with at least one Zero and no Clean: Dirty, Zero gives true; Dirty alone
			// gives false; Zero, Clean gives false.
			get
			{
				bool hasActiveAreas = false;

				foreach (Extent<ComboStates> extent in ComboExtents)
				{
					switch (extent.Category)
					{
						case ComboStates.Clean:
							return false;

						case ComboStates.Zero:
							break;

						default:
							continue;
					}

					hasActiveAreas = true;
				}

				return hasActiveAreas;
			}
		}
		
		public SortedList<long, long> ChangeRanges
		{
			get
			{
				SortedList<long, long> ranges = null;

				// Since HasActiveAreas is true exactly when Zero occurs without Clean, ranges stay
				// null only when every extent is Dirty or the map is empty.
				if (HasActiveAreas || ComboExtents.Any(extent => extent.Category == ComboStates.Clean))
				{
					ranges = new SortedList<long, long>();

					// Maps each Dirty offset to its length; Pipe only runs as the sequence is
					// enumerated, so Consume is what fills the list.
					ComboExtents
						.Where(extent => extent.Category == ComboStates.Dirty)
						.Pipe(extent => ranges.Add(extent.Offset, extent.Length))
						.Consume();
				}

				return ranges;
			}
		}


		public Extent<BaseAllocationStates>[] DiscoveredBaseAllocationExtents => _baseAllocationVolumeExtents.DiscoveredExtents;
	}
}
