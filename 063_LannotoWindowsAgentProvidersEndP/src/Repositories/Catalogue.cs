/*
 * Stores and reads a catalogue of NTFS volumes and their file entries, kept in two tables, through
 * the command builder of the database layer. Each insert writes one row per call, and each read
 * maps rows back into FileInfoNtfs or VolumeInfo through the private Populate helpers. Folder
 * browsing first resolves a parent entry, either a volume's root found by volume name or a file
 * entry found by Id, and then lists its direct children by ParentFileReference and VolumeId. Full
 * subtree expansion runs depth first with one query per directory, and each nested query is opened
 * while the caller's reader is still being read. GetAllFileInfoRecords attaches volumes by
 * matching Ids against a list the caller supplies, such as the one from GetAllVolumeRecords.
 */
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Common.Database.Contract;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FileInfoCatalogueSchema = Lannoto.WindowsAgent.Providers.EndPointCatalogue.Helpers.Schema.FileInfoCatalogue;
using VolumeInfoSchema = Lannoto.WindowsAgent.Providers.EndPointCatalogue.Helpers.Schema.VolumeInfo;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Repositories
{
    /// <summary>
    /// Every method creates its own command from the shared context and disposes it before
    /// returning, so no command state carries over between calls.
    /// </summary>
    public class Catalogue : Repository<ICatalogueStoreUow>, ICatalogue
    {
        public Catalogue(IBaseContext<ICatalogueStoreUow> context, IDatabase database, IRepositoryProvider<ICatalogueStoreUow> repositoryProvider) : base(context, database, repositoryProvider)
        {
        }

        /// <summary>
        /// The caller supplies the Id; it is written as given. DateModified is converted to UTC and
        /// stored as the long from ToBinary, which PopulateFileInfo reverses with FromBinary, so
        /// entries read back carry a UTC DateTime rather than the original local one.
        /// </summary>
        public void InsertFileRecord(FileInfoNtfs fileInfoNtfs, int volumeId)
        {
            using (var cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                // The INSERT still names its target table through SelectFromTable, and the Updates
                // dictionary gives the column and value pairs to insert.
                builder.QueryType = QueryType.INSERT;
                builder.SelectFromTable(FileInfoCatalogueSchema.TableName);
                builder.Updates = new Dictionary<Lannoto.Contracts.Data.Database.FieldProperty, object>
                {
                    { FileInfoCatalogueSchema.Id, fileInfoNtfs.Id },
                    { FileInfoCatalogueSchema.FileReferenceNumber, fileInfoNtfs.FileReferenceNumber },
                    { FileInfoCatalogueSchema.FileName, fileInfoNtfs.FileName },
                    { FileInfoCatalogueSchema.FileSize, fileInfoNtfs.FileSize },
                    { FileInfoCatalogueSchema.ParentFileReference, fileInfoNtfs.ParentFileReference },
                    { FileInfoCatalogueSchema.DateModified, fileInfoNtfs.DateModified.ToUniversalTime().ToBinary() },
                    { FileInfoCatalogueSchema.Attributes, fileInfoNtfs.Attributes },
                    { FileInfoCatalogueSchema.VolumeId, volumeId },
                };

                // The builder was obtained for cmd, so the order matters: set every builder
                // property, call BuildCommand, then execute that same cmd.
                builder.BuildCommand();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// No Id column is written here, unlike file records; the volume Id that later reads return
        /// comes from the table's own Id column.
        /// </summary>
        public void InsertVolumeRecord(VolumeInfo volumeInfo)
        {
            using (var cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.QueryType = QueryType.INSERT;
                builder.SelectFromTable(VolumeInfoSchema.TableName);
                builder.Updates = new Dictionary<Lannoto.Contracts.Data.Database.FieldProperty, object>
                {
                    { VolumeInfoSchema.VolumeName, volumeInfo.VolumeName },
                    { VolumeInfoSchema.DriveLetter, volumeInfo.DriveLetter },
                    { VolumeInfoSchema.BlockSize, volumeInfo.BlockSize },
                    { VolumeInfoSchema.VolumeSize, volumeInfo.VolumeSize },
                    { VolumeInfoSchema.StartingOffset, volumeInfo.StartingOffset },
                    { VolumeInfoSchema.BytesPerFileRecord, volumeInfo.BytesPerFileRecord },
                };

                builder.BuildCommand();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every volume row in reader order, or an empty list when the table has none.
        /// </summary>
        public List<VolumeInfo> GetAllVolumeRecords()
        {
            List<VolumeInfo> volumeInfoList = new List<VolumeInfo>();
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(VolumeInfoSchema.TableName);

                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        volumeInfoList.Add(PopulateVolumeInfo(reader));
                    }
                }
            }

            return volumeInfoList;
        }

        /// <summary>
        /// When uniqueId is null or empty there is no filter and every file entry is returned. With a
        /// filter, each matching directory that is not the root is expanded to all of its nested contents.
        /// </summary>
        public List<FileInfoNtfs> GetAllFileInfoRecords(List<VolumeInfo> volumeInfoList, List<string> uniqueId)
        {
            List<FileInfoNtfs> fileInfoList = new List<FileInfoNtfs>();
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(FileInfoCatalogueSchema.TableName);
                // A null list and an empty list are treated alike, and both leave the query
                // without a WHERE clause.
                if (uniqueId != null && uniqueId.Count > 0)
                {
                    // The Ids are joined into one comma separated value, so ["a", "b"] becomes
                    // "a,b", and that single value is given to the In comparison.
                    string ids = string.Join(",", uniqueId.ToArray());
                    builder.AddWhere(FileInfoCatalogueSchema.Id.Name, Comparison.In, ids);
                }

                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateFileInfo(reader);
                        // Find returns null when no volume in the supplied list has this VolumeId,
                        // and that null is then passed to the subtree expansion, which leaves its
                        // query unfiltered by volume.
                        VolumeInfo volumeInfo = volumeInfoList.Find(x => x.Id == tempFileInfo.VolumeId);
                        tempFileInfo.VolumeInfo = volumeInfo;
                        // Expansion happens only when a filter was given, so an unfiltered call
                        // already holds every row and nothing is added twice. A root directory is
                        // not expanded, so a root Id in the filter returns only the root entry
                        // itself.
                        if (uniqueId != null && uniqueId.Count > 0 && tempFileInfo.IsDirectory() && !tempFileInfo.IsRoot())
                        {
                            // Descendants are added before the directory itself. If a folder and
                            // one of its descendants are both in uniqueId, that descendant appears
                            // more than once.
                            fileInfoList = GetAllFilesInFolder(fileInfoList, tempFileInfo.FileReferenceNumber, volumeInfo);
                        }
                        fileInfoList.Add(tempFileInfo);
                    }
                }
            }

            return fileInfoList;
        }

        /// <summary>
        /// Reads the volume table but shapes each row as a FileInfoNtfs whose Id is the volume name
        /// and whose FileName is the drive letter, so volumes can be listed like folder entries.
        /// Such an Id can be passed back to GetFilesInFolder.
        /// </summary>
        public List<FileInfoNtfs> GetAvailableVolumes()
        {
            List<FileInfoNtfs> volumes = new List<FileInfoNtfs>();
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(VolumeInfoSchema.TableName);

                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateVolumeFileInfo(reader);
                        volumes.Add(tempFileInfo);
                    }
                }
            }

            return volumes;
        }

        private bool IsVolumeName(string folderFrn)
        {
            // The check looks for the \\?\ sequence anywhere in the string, not only at its start,
            // so any file Id containing it would also be routed as a volume name.
            return folderFrn.Contains("\\\\?\\");
        }

        /// <summary>
        /// Returns null when no volume has this name, or when that volume has no entry whose parent
        /// reference equals its own reference number, which is how the root is recognised.
        /// </summary>
        public FileInfoNtfs GetVolumeRooInfo(string volumeName)
        {
            var volumeRecord = GetVolumeRecordByVolumeName(volumeName);
            if (volumeRecord == null)
            {
                return null;
            }
            var volumeId = volumeRecord.Id;

            using (IDbCommand cmd = context.CreateCommand())
            {
                // This condition compares two columns with each other, and the text is set
                // directly on the command with no builder. The volume Id is an int taken from the
                // volume record.
                cmd.CommandText = $"SELECT * FROM {FileInfoCatalogueSchema.TableName} WHERE {FileInfoCatalogueSchema.ParentFileReference.Name} = {FileInfoCatalogueSchema.FileReferenceNumber.Name} " +
                    $"AND {FileInfoCatalogueSchema.VolumeId.Name} = {volumeId};";
                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first matching row is used; the method returns as soon as one row
                    // has been read.
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateFileInfo(reader);
                        return tempFileInfo;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first row with this Id, or null when none matches. VolumeInfo is left unset
        /// on the result.
        /// </summary>
        public FileInfoNtfs GetFileInfoById(string fileId)
        {
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(FileInfoCatalogueSchema.TableName);
                builder.AddWhere(FileInfoCatalogueSchema.Id.Name, Comparison.Equal, fileId);

                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateFileInfo(reader);
                        return tempFileInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists only the direct children of one folder, with no recursion. It returns null when
        /// the parent cannot be resolved and an empty list when the parent exists but has no
        /// children, so callers can tell an unknown folder from an empty one.
        /// </summary>
        public List<FileInfoNtfs> GetFilesInFolder(string folderIdOrVolumeName)
        {
            FileInfoNtfs parentFolder = null;
            if (IsVolumeName(folderIdOrVolumeName))
            {
                parentFolder = GetVolumeRooInfo(folderIdOrVolumeName);
            }
            else
            {
                parentFolder = GetFileInfoById(folderIdOrVolumeName);
            }

            if (parentFolder == null)
            {
                return null;
            }

            List<FileInfoNtfs> fileInfoList = new List<FileInfoNtfs>();

            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(FileInfoCatalogueSchema.TableName);
                // NTFS reference numbers are only unique within one volume, so the VolumeId
                // condition keeps out entries from other volumes that share the same parent
                // number.
                builder.AddWhere(FileInfoCatalogueSchema.ParentFileReference.Name, Comparison.Equal, parentFolder.FileReferenceNumber);
                builder.AddWhere(FileInfoCatalogueSchema.VolumeId.Name, Comparison.Equal, parentFolder.VolumeId);
                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateFileInfo(reader);
                        // Entries for which IsDot is true are left out of the listing, and
                        // VolumeInfo is not set on the children that are kept.
                        if (!tempFileInfo.IsDot())
                        {
                            fileInfoList.Add(tempFileInfo);
                        }
                    }
                }
            }

            return fileInfoList;
        }

        /// <summary>
        /// Adds every descendant of the given reference number to dict, searching depth first, and
        /// returns the same list. The search matches on ParentFileReference, narrowed to the volume
        /// of volumeInfo when one is given. Each entry found is tagged with the supplied volumeInfo.
        /// </summary>
        public List<FileInfoNtfs> GetAllFilesInFolder(List<FileInfoNtfs> dict, ulong fileReferenceNumber, VolumeInfo volumeInfo)
        {
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(FileInfoCatalogueSchema.TableName);
                builder.AddWhere(FileInfoCatalogueSchema.ParentFileReference.Name, Comparison.Equal, fileReferenceNumber);
                // With a null volumeInfo, as happens when GetAllFileInfoRecords finds no matching
                // volume, the query matches the parent reference on every volume.
                if (volumeInfo != null)
                {
                    builder.AddWhere(FileInfoCatalogueSchema.VolumeId.Name, Comparison.Equal, volumeInfo.Id);
                }

                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileInfoNtfs tempFileInfo = PopulateFileInfo(reader);
                        tempFileInfo.VolumeInfo = volumeInfo;

                        //If the child is a folder, we need to get all the sub folders
                        if (tempFileInfo.IsDirectory())
                        {
                            // This recursion runs while this level's reader is still open, so a
                            // folder nested n levels deep holds n open readers and n stack frames
                            // at its deepest point.
                            dict = GetAllFilesInFolder(dict, tempFileInfo.FileReferenceNumber, volumeInfo);
                        }
                        // The entry is added after its subtree. For a folder A holding a file b,
                        // the list receives b first and then A.
                        dict.Add(tempFileInfo);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns the first volume with this exact name, or null when none matches; a VolumeInfo
        /// is created only when a row is read.
        /// </summary>
        public VolumeInfo GetVolumeRecordByVolumeName(string volumeName)
        {
            VolumeInfo volumeInfo = null;
            using (IDbCommand cmd = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(cmd);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.SELECT;
                builder.SelectFromTable(VolumeInfoSchema.TableName);
                builder.AddWhere(VolumeInfoSchema.VolumeName.Name, Comparison.Equal, volumeName);
                builder.BuildCommand();
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        volumeInfo = new VolumeInfo();
                        volumeInfo.Id = reader.ParseDataRowMember<int>(VolumeInfoSchema.Id.Name);
                        // Size columns are read as strings and then converted. Convert.ToInt64
                        // gives 0 for a null string and throws FormatException for text that is
                        // not a number. The mapping matches PopulateVolumeInfo field for field.
                        volumeInfo.BlockSize = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.BlockSize.Name));
                        volumeInfo.VolumeSize = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.VolumeSize.Name));
                        volumeInfo.StartingOffset = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.StartingOffset.Name));
                        volumeInfo.BytesPerFileRecord = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.BytesPerFileRecord.Name));
                        volumeInfo.VolumeName = reader.ParseDataRowMember<string>(VolumeInfoSchema.VolumeName.Name);
                        volumeInfo.DriveLetter = reader.ParseDataRowMember<string>(VolumeInfoSchema.DriveLetter.Name);
                    }
                }
            }
            return volumeInfo;
        }

        /// <summary>
        /// Only the name and drive letter are read; every other FileInfoNtfs property keeps its
        /// default value.
        /// </summary>
        private FileInfoNtfs PopulateVolumeFileInfo(IDataReader reader)
        {
            FileInfoNtfs fileInfo = new FileInfoNtfs
            {
                Id = reader.ParseDataRowMember<string>(VolumeInfoSchema.VolumeName.Name),
                FileName = reader.ParseDataRowMember<string>(VolumeInfoSchema.DriveLetter.Name)
            };

            return fileInfo;
        }

        /// <summary>
        /// Reference numbers are parsed with Convert.ToUInt64, so the whole unsigned 64-bit range
        /// is accepted; for example "18446744073709551615" parses without overflow. VolumeInfo is
        /// not filled here, and callers set it when they need it.
        /// </summary>
        private FileInfoNtfs PopulateFileInfo(IDataReader reader)
        {
            FileInfoNtfs fileInfo = new FileInfoNtfs
            {
                Id = reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.Id.Name),
                VolumeId = reader.ParseDataRowMember<int>(FileInfoCatalogueSchema.VolumeId.Name),
                Attributes = reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.Attributes.Name),
                FileSize = Convert.ToInt64(reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.FileSize.Name)),
                FileReferenceNumber = Convert.ToUInt64(reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.FileReferenceNumber.Name)),
                ParentFileReference = Convert.ToUInt64(reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.ParentFileReference.Name)),
                FileName = reader.ParseDataRowMember<string>(FileInfoCatalogueSchema.FileName.Name),
                DateModified = DateTime.FromBinary(reader.ParseDataRowMember<long>(FileInfoCatalogueSchema.DateModified.Name))
            };

            return fileInfo;
        }

        /// <summary>
        /// Used by GetAllVolumeRecords to map each row; the Id comes from the table, as no insert
        /// writes it.
        /// </summary>
        private VolumeInfo PopulateVolumeInfo(IDataReader reader)
        {
            VolumeInfo item = new VolumeInfo();

            item.Id = reader.ParseDataRowMember<int>(VolumeInfoSchema.Id.Name);
            item.VolumeName = reader.ParseDataRowMember<string>(VolumeInfoSchema.VolumeName.Name);
            item.DriveLetter = reader.ParseDataRowMember<string>(VolumeInfoSchema.DriveLetter.Name);
            item.BlockSize = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.BlockSize.Name));
            item.VolumeSize = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.VolumeSize.Name));
            item.StartingOffset = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.StartingOffset.Name));
            item.BytesPerFileRecord = Convert.ToInt64(reader.ParseDataRowMember<string>(VolumeInfoSchema.BytesPerFileRecord.Name));

            return item;
        }
    }
}
