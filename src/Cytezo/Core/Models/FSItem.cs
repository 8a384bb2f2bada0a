/*
 * A file-system tree node carrying size, error count, scan state and per-folder child progress.
 * The snapshot methods build detached copies for display. For each node they read only the size
 * and child list under that node's lock, then recurse over a private copy of the list. Copies are
 * sorted largest first by BySizeDesc, while the live tree is sorted only through
 * SortChildrenBySizeRecursive. One overload cuts the copy at a fixed depth; the other expands only
 * nodes whose paths are listed.
 */
using System.Collections.Generic;

namespace CyteZo.Core.Models
{
    public class FSItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
        public long SizeBytes { get; set; }
        public List<FSItem> Children { get; private set; }
        public int ErrorCount { get; set; }

        // Scan state of this item; a new item starts as NotScanned.
        public ScanState State { get; set; } = ScanState.NotScanned;

        // Per-folder child count progress.
        public int ScannedChildCount { get; set; } = 0;  // direct children scanned so far
        public int TotalChildCount { get; set; } = 0;    // total direct children

        public long TotalCapacity { get; set; } = 0;

        public FSItem()
        {
            Children = new List<FSItem>();
        }

        /// <summary>Share of direct children scanned so far (0 when the total is unknown).</summary>
        public double ScanProgress => TotalChildCount == 0
            ? 0.0
            : (double)ScannedChildCount / TotalChildCount;

        /// <summary>
        /// Copies one level without locking. The children get no grandchildren, and their
        /// ScannedChildCount and TotalChildCount are left at 0.
        /// </summary>
        public FSItem DeepCopyForUI()
        {
            var copy = new FSItem
            {
                Name = Name,
                FullPath = FullPath,
                IsDirectory = IsDirectory,
                SizeBytes = SizeBytes,
                ErrorCount = ErrorCount,
                State = State,
                ScannedChildCount = ScannedChildCount,
                TotalChildCount = TotalChildCount,
                TotalCapacity = TotalCapacity
            };

            foreach (FSItem child in Children)
            {
                copy.Children.Add(new FSItem
                {
                    Name = child.Name,
                    FullPath = child.FullPath,
                    IsDirectory = child.IsDirectory,
                    SizeBytes = child.SizeBytes,
                    ErrorCount = child.ErrorCount,
                    State = child.State,
                    TotalCapacity = child.TotalCapacity
                });
            }

            return copy;
        }

        /// <summary>
        /// Reorders the live Children lists in place at every level, without taking any lock.
        /// </summary>
        public void SortChildrenBySizeRecursive()
        {
            Children.Sort(BySizeDesc);
            foreach (FSItem child in Children)
            {
                child.SortChildrenBySizeRecursive();
            }
        }

        /// <summary>
        /// maxDepth 0 yields the node with no children, and maxDepth 1 yields direct children
        /// without grandchildren; the default copies the whole tree.
        /// </summary>
        public FSItem SnapshotForUI(int maxDepth = int.MaxValue)
        {
            var copy = new FSItem
            {
                Name = Name,
                FullPath = FullPath,
                IsDirectory = IsDirectory,
                ErrorCount = ErrorCount,
                State = State,
                TotalCapacity = TotalCapacity
            };

            List<FSItem> drillChildren;
            // Size and child list are read together under this node's lock. Recursion then runs on
            // the copied list, not the live one, which only helps against writers that lock the
            // same node.
            lock (this)
            {
                copy.SizeBytes = SizeBytes;
                // At depth 0 the child list is not copied at all.
                drillChildren = maxDepth > 0 ? new List<FSItem>(Children) : new List<FSItem>();
            }

            if (maxDepth > 0)
            {
                foreach (FSItem child in drillChildren)
                    copy.Children.Add(child.SnapshotForUI(maxDepth - 1));
                copy.Children.Sort(BySizeDesc);
            }

            return copy;
        }

        /// <summary>
        /// The root's own children are always snapshotted through SnapNode, whatever the set holds.
        /// Example: with the set {"/a"}, child /a is expanded and /a/b is copied by SnapNode but
        /// not expanded, so /a/b lists its children only as childless stubs.
        /// </summary>
        public FSItem SnapshotForUI(HashSet<string> expandedPaths)
        {
            FSItem copy = NewScalarCopy();

            List<FSItem> drillChildren;
            lock (this)
            {
                copy.SizeBytes = SizeBytes;
                drillChildren = new List<FSItem>(Children);
            }

            foreach (FSItem child in drillChildren)
                copy.Children.Add(child.SnapNode(expandedPaths));
            copy.Children.Sort(BySizeDesc);

            return copy;
        }

        private FSItem SnapNode(HashSet<string> expandedPaths)
        {
            FSItem copy = NewScalarCopy();
            // A null set expands nothing, so every node still lists its direct children, as stubs.
            bool expanded = expandedPaths != null && expandedPaths.Contains(FullPath);

            List<FSItem> drillChildren;
            lock (this)
            {
                copy.SizeBytes = SizeBytes;
                drillChildren = new List<FSItem>(Children);
            }

            foreach (FSItem child in drillChildren)
                copy.Children.Add(expanded ? child.SnapNode(expandedPaths) : child.ScalarStub());
            copy.Children.Sort(BySizeDesc);

            return copy;
        }

        /// <summary>
        /// A stub keeps scalars and size but never has children.
        /// </summary>
        private FSItem ScalarStub()
        {
            FSItem copy = NewScalarCopy();
            lock (this)
                copy.SizeBytes = SizeBytes;
            return copy;
        }

        /// <summary>
        /// Leaves out SizeBytes, which callers set under the lock, and the child counts, which stay
        /// 0 in snapshots.
        /// </summary>
        private FSItem NewScalarCopy() => new FSItem
        {
            Name = Name,
            FullPath = FullPath,
            IsDirectory = IsDirectory,
            ErrorCount = ErrorCount,
            State = State,
            TotalCapacity = TotalCapacity
        };

        // Descending by size, name as a deterministic (case-insensitive Ordinal) tie-break.
        internal static readonly System.Comparison<FSItem> BySizeDesc =
            (a, b) =>
            {
                // Arguments are swapped to sort descending. Equal sizes fall back to the name, so
                // two 100-byte items "b" and "A" order as "A", "b".
                int c = b.SizeBytes.CompareTo(a.SizeBytes);
                return c != 0 ? c : string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
            };
    }
}
