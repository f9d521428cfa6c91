/*
 * Builds an up-to-date LinkMaster for one PPF. It fetches the LinkMaster from the store, or
 * creates an empty one if the store has none, and replays each entity's LinkSolo files into it.
 * FetchAndMergeAllLinkSolosToLinkMaster reads each entity's retention cutoff, keeps only LinkSolos
 * newer than that cutoff, and passes them to MergeAllEntitiesLinkSolos, which calls
 * MergeAllLinkSolosForEntity once per entity. The per-entity step fetches each LinkSolo, checks
 * its entity and version order, applies its unlinks and links to the LinkMaster file, and deletes
 * the local copy. The PPF monitor info travels by ref through all three methods and is only ever
 * switched to Error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Utils;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
#pragma warning disable 1591

namespace Lannoto.Store.Ground.Providers
{
	internal static class FolderLinkMasterManager
	{
		static private DateTime MergeAllLinkSolosForEntity(int ppfId, FileMetadata linkMasterMetadata,
				SortedList<DateTime, FileMetadata> sortedLinkSolosMetadata, IRealmPathProvider localPathProvider,
				IStore store, CancellationToken cancelToken, ref PPFMonitorInfo ppfMonitorInfo)
		{
			// Starts at MinValueUtc and rises with each dated LinkSolo, so the return value is the
			// newest version merged.
			var lastCutoffVersion = TimeUtils.MinValueUtc;

			using (LinkMaster linkMaster = new LinkMaster(localPathProvider.GetFilePath(linkMasterMetadata)))
			{
				// Open requires an existing file, which the entry point guarantees by fetching or
				// creating the LinkMaster before any merge.
				linkMaster.Open(FileMode.Open);

				// The SortedList is keyed by payload timestamp, so LinkSolos are consumed oldest
				// first.
				foreach (var linkSoloEntry in sortedLinkSolosMetadata)
				{
					Tracer.Info($"Consuming linkSolo {linkSoloEntry}", typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");
					var localLinkSoloFile = localPathProvider.GetFilePath(linkSoloEntry.Value);

					var linkSoloFileSite = new FileSite
					{
						FileInfo = linkSoloEntry.Value,
						TemporaryFileLocationPath = localLinkSoloFile,
					};

					store.FetchFile(linkSoloFileSite, cancelToken);

					using (var linkSolo = new Databases.LinkSolo(localLinkSoloFile, ppfId))
					{
						cancelToken.ThrowIfCancellationRequested();
						linkSolo.Open(FileMode.Open);

						DateTime? linkSoloVersion = linkSolo.GetBackupVersion();
						var linkSoloEntity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(linkSolo.GetBackupEntityInfoKvp());

						// The entity stored inside the LinkSolo must match the entity in its file
						// metadata; a mismatch aborts the merge.
						if (!linkSoloEntity.Equals(((EntityPayload)linkSoloEntry.Value.Payload).Entity))
						{
							throw new InvalidOperationException($"LinkSoloEntity {linkSoloEntity} does not match the one in the payload {linkSoloEntry.Value.Payload}");
						}

						// A null info counts as not Error. Once the info is Error, later LinkSolos
						// leave it unchanged, so only the first LinkSolo reporting Error replaces
						// it.
						if (ppfMonitorInfo?.PPFMonitorState != PPFMonitorState.Error && linkSolo.PPFMonitorState == PPFMonitorState.Error)
						{
							Tracer.Info(
								$"Setting PPF {ppfId} monitor state to {PPFMonitorState.Error} from link solo {linkSoloEntry}",
								typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");

							ppfMonitorInfo = new PPFMonitorInfo(ppfId, PPFMonitorState.Error);
						}

						// Unlink repo content
						if (linkSolo.UnlinkAllEntityBlocks)
						{
							Tracer.Info($"Unlinking all entity blocks with Link Solo {linkSoloEntry}",
									typeof(FolderLinkMasterManager),
									"MergeAllLinkSolosForEntity");
							// This path skips the version check and the per-block passes, and it
							// leaves lastCutoffVersion unchanged.
							linkMaster.UnlinkAllEntityBlocks(linkSoloEntity);
						}
						else
						{
							// A MinValueUtc version is exempt from ordering. Example: versions
							// 10:00, MinValue, 11:00 merge in order with cutoff 11:00, but a later
							// 10:30 throws LinkSoloInWrongOrder.
							if (linkSoloVersion != TimeUtils.MinValueUtc)
							{
								if (linkSoloVersion < lastCutoffVersion)
								{
									Tracer.Info($"Link Solo Version :{linkSoloVersion}, " +
												$"previous Link Solo Version: {lastCutoffVersion}",
										typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");
									throw new StoreDatabaseException("LinkSoloInWrongOrder");
								}

								// The ordering check makes versions non-decreasing, so this is
								// always the largest version seen so far.
								lastCutoffVersion = linkSoloVersion.Value;
							}
							else
							{
								Tracer.Info("LinkSolo has special " + 
											TimeUtils.MinValueUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + 
											" version",
									typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");
							}

							Stopwatch watch = new Stopwatch();
							watch.Start();

							try
							{
								// For each LinkSolo, unlinks are applied before links.
								linkMaster.UnlinkEntityBlocks(linkSolo.GetAllUnLinkedBlocks(), linkSoloEntity,
									cancelToken);
							}
							catch (StoreDatabaseException e) when (e.Key.Equals("EntityIdentifierDoesNotExist"))
							{
								//Do nothing
							}
							catch (Exception ex)
							{
								Tracer.Fatal("Error unlinking blocks to LinkMaster", ex,
									typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");
								throw;
							}

							watch.Stop();

							Tracer.Info(
								"Time for unlink blocks from LinkSolo: " + StringUtilities.FormatTimeSpanAsHumanReadable(watch.Elapsed),
								typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");

							watch.Restart();

							try
							{
								linkMaster.LinkBlocksToEntity(linkSolo.GetAllLinkedBlocks(), linkSoloEntity,
									cancelToken);
							}
							catch (Exception ex)
							{
								Tracer.Fatal("Error linking blocks to LinkMaster", ex, typeof(FolderLinkMasterManager),
									"MergeAllLinkSolosForEntity");
								throw;
							}

							watch.Stop();

							Tracer.Info(
								"Time for link blocks to LinkMaster: " + StringUtilities.FormatTimeSpanAsHumanReadable(watch.Elapsed),
								typeof(FolderLinkMasterManager), "MergeAllLinkSolosForEntity");

							linkSolo.Release();
						}
					}

					Tracer.Info($"Deleting {localLinkSoloFile}", typeof(FolderLinkMasterManager),
						"MergeAllLinkSolosForEntity");
					// The local LinkSolo copy is removed after a successful merge, including the
					// unlink-all path; if an exception escapes, the copy stays on disk.
					File.Delete(localLinkSoloFile);
				}
			}

			// Returns MinValueUtc when no merged LinkSolo carried a real version, for example when
			// all were unlink-all.
			return lastCutoffVersion;
		}

		static private Dictionary<EntityIdentifier, DateTime> MergeAllEntitiesLinkSolos(int ppfId,
				FileMetadata linkMasterMetadata, Dictionary<EntityIdentifier, SortedList<DateTime, FileMetadata>> linkSolosToMerge,
				IRealmPathProvider localPathProvider, IStore store, CancellationToken cancelToken, ref PPFMonitorInfo ppfMonitorInfo)
		{
			// Maps each merged entity to the cutoff its LinkSolos reached. The LinkMaster is
			// reopened once per entity.
			var newCutoffs = new Dictionary<EntityIdentifier, DateTime>();

			foreach (var entityLinkSolos in linkSolosToMerge)
			{
				var newCutoffVersion =
						MergeAllLinkSolosForEntity(ppfId, linkMasterMetadata, entityLinkSolos.Value, localPathProvider, store, cancelToken, ref ppfMonitorInfo);

				newCutoffs[entityLinkSolos.Key] = newCutoffVersion;

				Tracer.Info($"New cutoff for {entityLinkSolos.Key} will be {newCutoffVersion}", typeof(FolderLinkMasterManager),
					"MergeAllEntitiesLinkSolos");
			}

			return newCutoffs;
		}

		static public FileSite FetchAndMergeAllLinkSolosToLinkMaster(IStore store, IRealmInfoProvider realmInfoProvider, IRealmPathProvider localPathProvider, int ppfId,
				CancellationToken cancelToken, out Dictionary<EntityIdentifier, SortedList<DateTime, FileMetadata>> consumedFiles, ref PPFMonitorInfo ppfMonitorInfo)
		{
			// Builds the same metadata, and therefore the same local path, that
			// MergeAllLinkSolosForEntity uses, so the merge writes into the file localLinkMaster
			// points to.
			var linkMasterMetadata = new FileMetadata(FileCategory.LinkMaster,
					new IdPayload(ppfId)
			);

			var linkMasterFilePath = localPathProvider.GetFilePath(linkMasterMetadata);
			var localLinkMaster = new FileSite(linkMasterMetadata) { TemporaryFileLocationPath = linkMasterFilePath };

			try
			{
				Tracer.Info($"Attempting to fetch {FileCategory.LinkMaster} with id {ppfId} from the backup location", typeof(FolderLinkMasterManager),
					"FetchAndMergeAllLinkSolosToLinkMaster");

				store.FetchFile(localLinkMaster, cancelToken);
			}
			catch (StoreFileNotFoundException)
			{
				// Any file already at the path is removed because the new LinkMaster is opened
				// with CreateNew, which requires the file to be absent.
				if (File.Exists(linkMasterFilePath))
				{
					File.Delete(linkMasterFilePath);
				}

				Tracer.Info($"Creating a new {FileCategory.LinkMaster} with id {ppfId} at {linkMasterFilePath}",
						typeof(FolderLinkMasterManager),
						"FetchAndMergeAllLinkSolosToLinkMaster");

				using (LinkMaster linkMaster = new LinkMaster(linkMasterFilePath))
				{
					linkMaster.Open(FileMode.CreateNew);
					// The empty LinkMaster records its PPF id and is released before the merge
					// reopens it with FileMode.Open.
					linkMaster.PPFId = ppfId;
					linkMaster.Release();
				}
			}

			// Cutoff files are matched to entities through their EntityPayload.
			var cutoffFileMetadata = realmInfoProvider.ListLastRetentionCleanupCutoffForPPF(ppfId).ToList();
			var ppfLinkSolos = realmInfoProvider.ListLinkSolosGroupedByEntityAsc(ppfId).ToList();

			var filteredLinkSolos = new Dictionary<EntityIdentifier, SortedList<DateTime, FileMetadata>>();

			foreach (var entityLinkSolos in ppfLinkSolos)
			{
				var entityCutoffFiles = cutoffFileMetadata.Where(x => ((EntityPayload)x.Payload).Entity.Equals(entityLinkSolos.Key)).ToList();

				// More than one cutoff for an entity aborts the whole merge.
				if (entityCutoffFiles.Count > 1)
				{
					throw new InvalidDataException($"Unexpected amount of cutoffs for entity {entityLinkSolos.Key}");
				}

				var entityCutoff = entityCutoffFiles.FirstOrDefault();
				// With no cutoff file, MinValueUtc keeps every LinkSolo whose timestamp is later
				// than it.
				var cutoff = TimeUtils.MinValueUtc;

				if (entityCutoff != null)
				{
					var localCutoff = localPathProvider.GetFilePath(entityCutoff);

					var cutoffFileSite = new FileSite
					{
						FileInfo = entityCutoff,
						TemporaryFileLocationPath = localCutoff,
					};

					store.FetchFile(cutoffFileSite, cancelToken);
					// The cutoff file is fetched into the local path and only its LinkSoloCutoff
					// is used.
					cutoff = RetentionCleanupCutoffSerializer.Deserialize(new MemoryStream(File.ReadAllBytes(localCutoff))).LinkSoloCutoff;
				}

				Tracer.Debug($"Entity LinkSolos {entityLinkSolos.Key}",
					entityLinkSolos.Value,
					typeof(FolderLinkMasterManager),
					"FetchAndMergeAllLinkSolosToLinkMaster");

				var filteredLinkSolosBySinceUtcCutoff = new SortedList<DateTime, FileMetadata>();

				// The comparison is strict. Example: with cutoff 12:00 and LinkSolos at 11:00,
				// 12:00 and 13:00, only 13:00 is kept.
				foreach (var x in entityLinkSolos.Value.Where(x => ((EntityIdTimestampPayload)x.Payload).Timestamp > cutoff))
				{
					// Two LinkSolos with the same timestamp for one entity make SortedList.Add
					// throw ArgumentException.
					filteredLinkSolosBySinceUtcCutoff.Add(((EntityIdTimestampPayload)x.Payload).Timestamp, x);
				}

				Tracer.Debug($"Filtered entity LinkSolos {entityLinkSolos.Key}",
					filteredLinkSolosBySinceUtcCutoff,
					typeof(FolderLinkMasterManager),
					"FetchAndMergeAllLinkSolosToLinkMaster");

				// Entities with nothing past their cutoff are left out, so the merge and the
				// consumed list skip them.
				if (filteredLinkSolosBySinceUtcCutoff.Any())
				{
					filteredLinkSolos.Add(entityLinkSolos.Key, filteredLinkSolosBySinceUtcCutoff);
				}
			}

			// Merges in place into the LinkMaster file at linkMasterFilePath.
			MergeAllEntitiesLinkSolos(ppfId, linkMasterMetadata, filteredLinkSolos, localPathProvider, store, cancelToken, ref ppfMonitorInfo);

			// The caller receives exactly the LinkSolos that were merged, grouped by entity.
			consumedFiles = filteredLinkSolos;

			// Describes the local merged LinkMaster file, whether it was fetched or newly created.
			return localLinkMaster;
		}
	}
}
