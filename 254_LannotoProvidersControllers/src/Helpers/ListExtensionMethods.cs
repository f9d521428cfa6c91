/*
 * Builds parent-child trees of disks from flat records, then flattens them into a list of
 * descendants by repeatedly detaching leaves.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Controllers.Helpers
{
    internal static class DiskTrees
    {
        #region Public API

        public static IList<DiskTree> BuildTree(this IEnumerable<DiskTree> diskTreesList)
        {
            var dict = diskTreesList.GroupBy(i => i.ParentId);

            // Records with a null or empty ParentId are roots; with no roots the result is empty
            // and no Children lists are set, and records whose parent is absent are left out of
            // every tree.
            var root = dict.FirstOrDefault(g => string.IsNullOrEmpty(g.Key))?.ToList() ?? new List<DiskTree>();

            if (root.Count > 0)
            {
                var nonRootGroups = dict
                    .Where(g => !string.IsNullOrEmpty(g.Key))
                    .ToDictionary(g => g.Key, g => g.ToList());

                for (int i = 0; i < root.Count; i++)
                {
                    AddChildren(root[i], nonRootGroups);
                }
            }

            return root;
        }

        /// <summary>
        /// Follows the first child at each level until reaching a node whose first child has no
        /// children, then detaches that child and returns it.
        /// </summary>
        private static DiskTree GetLastChildAndRemove(this DiskTree diskTree)
        {
            foreach (var child in diskTree.Children)
            {
                if (child.Children.Count == 0)
                {
                    diskTree.Children.Remove(child);
                    return child;
                }
                else
                {
                    return GetLastChildAndRemove(child);
                }
            }

            return diskTree;
        }

        public static IList<DiskTree> MergingOrderList(this IList<DiskTree> diskTreesList)
        {
            IList<DiskTree> listToReturn = new List<DiskTree>();

            // Consumes the input: each pass takes the first tree and either detaches one leaf into
            // the result or, once the tree has no children, drops it from the list without adding
            // it; root A with child B and grandchild C yields C, then B.
            while (diskTreesList.Count != 0)
            {
                foreach (var tree in diskTreesList)
                {
                    if (tree.Children.Count != 0)
                    {
                        var rangeOfValues = GetLastChildAndRemove(tree);
                        listToReturn.Add(rangeOfValues);
                        break;
                    }
                    else
                    {
                        diskTreesList.Remove(tree);
                        break;
                    }
                }
            }

            return listToReturn;
        }

        #endregion Public API

        #region Implementation

        private static void AddChildren(DiskTree diskTree, IDictionary<string, List<DiskTree>> diskTreesList)
        {
            if (diskTreesList.ContainsKey(diskTree.Id))
            {
                // Uses the grouped list itself as Children, so later removals change that same
                // list.
                diskTree.Children = diskTreesList[diskTree.Id];

                for (int i = 0; i < diskTree.Children.Count; i++)
                {
                    AddChildren(diskTree.Children[i], diskTreesList);
                }

                return;
            }

            diskTree.Children = new List<DiskTree>();
        }

        #endregion Implementation
    }

    public class DiskTree
    {
        public string Id { get; set; }
        public string ParentId { get; set; }

        public List<DiskTree> Children { get; set; }
    }
}
