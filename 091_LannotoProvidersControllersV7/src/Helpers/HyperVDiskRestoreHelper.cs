/*
 * Turns a flat list of disks, each naming its parent by id, into trees, and then flattens those
 * trees into a leaf-first sequence. BuildTree attaches children recursively through AddChildren.
 * MergingOrderList repeatedly pulls the deepest first-branch leaf out of the first tree via
 * GetLastChildAndRemove, and drops a tree once it has no children left. Both operations change the
 * DiskTree objects and the list passed in.
 */
namespace Lannoto.Providers.ControllersV7.Helpers
{
    using System.Collections.Generic;
    using System.Linq;

    internal class HyperVDiskRestoreHelper
    {
        public HyperVDiskRestoreHelper()
        {
        }
    }

    internal static class DiskTrees
    {
        public static IList<DiskTree> BuildTree(this IEnumerable<DiskTree> diskTreesList)
        {
            var grouped = diskTreesList.GroupBy(i => i.ParentId);
            // Roots are disks with a null or empty ParentId; a disk whose ParentId matches no Id
            // is never reached and is left out of the result.
            var roots = (grouped.FirstOrDefault(g => string.IsNullOrEmpty(g.Key)) ?? Enumerable.Empty<DiskTree>()).ToList();

            if (roots.Count > 0)
            {
                var dictionary = grouped.Where(g => !string.IsNullOrEmpty(g.Key)).ToDictionary(g => g.Key, g => g.ToList());
                for (int i = 0; i < roots.Count; i++)
                {
                    AddChildren(roots[i], dictionary);
                }
            }

            return roots;
        }

        /// <summary>
        /// Walks down the first child at each level until it finds one with no children, detaches
        /// it from its parent and returns it; for A→B→C, successive calls on A return C, then B. A
        /// node with no children is returned itself.
        /// </summary>
        private static DiskTree GetLastChildAndRemove(this DiskTree diskTree)
        {
            foreach (var item in diskTree.Children)
            {
                if (item.Children.Count == 0)
                {
                    diskTree.Children.Remove(item);
                    return item;
                }
                else
                {
                    return GetLastChildAndRemove(item);
                }
            }

            return diskTree;
        }

        /// <summary>
        /// Only the first remaining root is examined on each pass; roots are removed but never
        /// added, so for A→B→C the result is [C, B] and the input list ends empty.
        /// </summary>
        public static IList<DiskTree> MergingOrderList(this IList<DiskTree> diskTreesList)
        {
            var returnList = new List<DiskTree>();
            while (diskTreesList.Count != 0)
            {
                foreach (var item in diskTreesList)
                {
                    if (item.Children.Count != 0)
                    {
                        var childItem = GetLastChildAndRemove(item);
                        returnList.Add(childItem);
                        break;
                    }
                    else
                    {
                        diskTreesList.Remove(item);
                        break;
                    }
                }
            }

            return returnList;
        }

        private static void AddChildren(DiskTree diskTree, IDictionary<string, List<DiskTree>> diskTreesList)
        {
            if (diskTreesList.ContainsKey(diskTree.Id))
            {
                diskTree.Children = diskTreesList[diskTree.Id];
                for (int i = 0; i < diskTree.Children.Count; i++)
                {
                    AddChildren(diskTree.Children[i], diskTreesList);
                }
            }
            else
            {
                // Leaves get an empty list, so Children is never null on nodes reached by
                // BuildTree.
                diskTree.Children = new List<DiskTree>();
            }
        }
    }

    public class DiskTree
    {
        public string Id { get; set; }

        public string ParentId { get; set; }

        public List<DiskTree> Children { get; set; }
    }
}
