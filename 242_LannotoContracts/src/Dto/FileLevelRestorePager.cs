/*
 * Holds one listing of file items for a path and serves it in fixed-size pages. A caller sets the
 * listing with ReplaceFiles, may reorder it in place with SortInnerList, then reads slices with
 * GetPage. GetPage reports the item range it returned and whether that slice reached the end of
 * the list. ReplaceFiles, SortInnerList and GetPage share one lock object, while SamePath reads
 * the path without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Dto
{
    public class FileLevelRestorePager
    {
        private string _path;
        private List<FileListItemBrief> _fileList;
        private readonly object _sync = new object();

        public FileLevelRestorePager()
        {
            _fileList = new List<FileListItemBrief>();
        }

        public bool SamePath(string path)
        {
            return _path == path;
        }

        /// <summary>
        /// If the path equals the stored one, the current list is kept even when fileList differs,
        /// so a sorted list survives a repeated load of the same path. Otherwise the given list is
        /// stored by reference.
        /// </summary>
        public void ReplaceFiles(string path, List<FileListItemBrief> fileList)
        {
            lock (_sync)
            {
                if (SamePath(path))
                {
                    return;
                }

                _path = path;
                _fileList = fileList;
            }
        }

        public void SortInnerList(Action<List<FileListItemBrief>> action, bool isAscending)
        {
            lock (_sync)
            {
                action(_fileList);
                // Descending order comes from reversing whatever order the action left, so the
                // action is expected to sort ascending.
                if (!isAscending)
                {
                    _fileList.Reverse();
                }
            }
        }

        public FileLevelRestorePagerResult GetPage(int page, int amount)
        {
            lock (_sync)
            {
                var result = new FileLevelRestorePagerResult();
                // Pages are one-based, and page 0 is served as page 1.
                if (page == 0)
                {
                    page = 1;
                }

                // For example, page 3 with amount 10 gives startItem 20 and StartItemNumber 21.
                var startItem = amount * (page - 1);
                result.TotalCount = _fileList.Count;
                result.StartItemNumber = startItem + 1;

                // A start beyond the end returns an empty page marked Limit.
                if (startItem > _fileList.Count)
                {
                    result.PagerStatus = PagerStatus.Limit;
                    result.LastPage = page;
                    result.Files = new List<FileListItemBrief>();

                    return result;
                }

                var filesToReturn = new List<FileListItemBrief>();
                for (var i = startItem; i < _fileList.Count; i++)
                {
                    filesToReturn.Add(_fileList[i]);
                    if (filesToReturn.Count >= amount)
                    {
                        break;
                    }
                }

                result.EndItemNumber = (page - 1) * amount + filesToReturn.Count;

                // With 25 items, amount 10 and page 3, items 21 to 25 are returned, and
                // EndItemNumber 25 makes this page Limit with LastPage 3.
                if (startItem <= _fileList.Count && result.EndItemNumber >= _fileList.Count)
                {
                    result.PagerStatus = PagerStatus.Limit;
                    result.LastPage = page;
                }
                else if (amount > result.EndItemNumber - startItem)
                {
                    result.PagerStatus = PagerStatus.Incomplete;
                }
                else
                {
                    result.PagerStatus = PagerStatus.Success;
                }

                result.Files = filesToReturn;
                return result;
            }
        }
    }
}
