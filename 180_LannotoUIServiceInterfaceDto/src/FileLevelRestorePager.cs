/*
 * Caches one list of file entries for a path and serves it in pages, with sorting applied in
 * place. ReplaceFiles swaps the list only when the path changes, SortInnerList reorders it, and
 * GetPage copies a slice into a FileLevelRestorePagerResult with item numbers, total count and
 * whether the end was reached. ReplaceFiles, SortInnerList and GetPage all hold the same lock, so
 * a replace, sort and page read never interleave.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    public class FileLevelRestorePager
    {
        public FileLevelRestorePager()
        {
            this._fileList = new List<FileListItemBrief>();
        }

        private string _path;

        private List<FileListItemBrief> _fileList;

        private readonly object _sync = new object();

        public bool SamePath(string path)
        {
            return this._path == path;
        }

        public void ReplaceFiles(string path, List<FileListItemBrief> fileList)
        {
            lock (this._sync)
            {
                // A repeated path keeps the current list, including any sort already applied, and
                // the newly passed list is dropped.
                if (this.SamePath(path))
                {
                    return;
                }

                this._path = path;

                this._fileList = fileList;
            }
        }

        public void SortInnerList(Action<List<FileListItemBrief>> action, bool isAscending)
        {
            lock (this._sync)
            {
                // The caller's action sorts the list in place, ascending; descending order comes
                // from reversing that result.
                action(this._fileList);

                if (!isAscending)
                {
                    this._fileList.Reverse();
                }

            }
        }

        public FileLevelRestorePagerResult GetPage(int page, int amount)
        {
            lock (this._sync)
            {
                var result = new FileLevelRestorePagerResult();

                // Page numbers are 1-based, and page 0 is treated as page 1.
                if (page == 0)
                {
                    page = 1;
                }

                // Example: page 3 with amount 10 gives startIndex 20, so the first item number is
                // 21.
                int startIndex = amount * (page - 1);

                result.TotalCount = this._fileList.Count;
                result.StartItemNumber = startIndex + 1;

                // Only a start strictly past the end returns here; a start equal to Count falls
                // through and yields an empty page marked Limit below.
                if (startIndex > this._fileList.Count)
                {
                    result.PagerStatus = PagerStatus.Limit;
                    result.LastPage = page;
                    result.Files = new List<FileListItemBrief>();
                    return result;
                }

                var filesAfterPage = new List<FileListItemBrief>();

                for (int i = startIndex; i < this._fileList.Count; i++)
                {
                    filesAfterPage.Add(this._fileList[i]);

                    if (filesAfterPage.Count >= amount)
                    {
                        break;
                    }
                }

                // Example: 25 files, page 3, amount 10 copies five items, so EndItemNumber is 25,
                // which reaches the total and gives Limit with LastPage 3.
                result.EndItemNumber = ((page - 1) * amount) + filesAfterPage.Count;

                if (startIndex <= this._fileList.Count && result.EndItemNumber >= this._fileList.Count)
                {
                    result.PagerStatus = PagerStatus.Limit;
                    result.LastPage = page;
                }
                else if (amount > result.EndItemNumber - startIndex)
                {
                    result.PagerStatus = PagerStatus.Incomplete;
                }
                else
                {
                    result.PagerStatus = PagerStatus.Success;
                }
                result.Files = filesAfterPage;
                return result;

            }

        }
    }

    [DataContract]
    public class FileLevelRestorePagerResult
    {
        [DataMember]
        public int? LastPage { get; set; }

        [DataMember]
        public int StartItemNumber { get; set; }

        [DataMember]
        public int EndItemNumber { get; set; }

        [DataMember]
        public int TotalCount { get; set; }

        [DataMember]
        public PagerStatus PagerStatus { get; set; }

        [DataMember]
        public IEnumerable<FileListItemBrief> Files { get; set; }
    }
}
