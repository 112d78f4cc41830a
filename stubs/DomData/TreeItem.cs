// Stand-in for the DomData.Controls library (cannot be had): TreeItem, the node of a TreeControl.
// Items form a linked tree (Parent, Child = first child, NextNode/PreviousNode = siblings) that
// callers build with Add, AddLast, Insert, Remove and Clear and sort with BinarySort. Text,
// ImageIndex, ImageExpandedIndex, Expanded, Hidden and Selected drive how the tree draws the item.
using System;
using System.Collections.Generic;

namespace DomData.Controls
{
    public class TreeItem
    {
        private TreeItem parent, child, next, previous;
        private bool expanded, hidden, selected;

        /// <summary>The tree whose Root this item is; only set on a root.</summary>
        internal TreeControl Owner;

        /// <summary>Index into the tree's Images. A field, because callers pass it as an out argument.</summary>
        public int ImageIndex;

        /// <summary>Image shown while the item is expanded; below 0 means ImageIndex is used.</summary>
        public int ImageExpandedIndex = -1;

        public TreeItem()
        {
            Text = string.Empty;
        }

        public TreeItem(string text, int imageIndex)
        {
            Text = text ?? string.Empty;
            ImageIndex = imageIndex;
        }

        public string Text { get; set; }

        public bool Expanded
        {
            get { return expanded; }
            set { if (expanded != value) { expanded = value; Changed(false); } }
        }

        /// <summary>A hidden item, with everything below it, is not drawn.</summary>
        public bool Hidden
        {
            get { return hidden; }
            set { if (hidden != value) { hidden = value; Changed(false); } }
        }

        /// <summary>Selection flag; setting it does not raise the tree's events (see TreeControl.Synchronise).</summary>
        public bool Selected
        {
            get { return selected; }
            set { if (selected != value) { selected = value; Changed(false); } }
        }

        public TreeItem Parent { get { return parent; } }

        /// <summary>First child.</summary>
        public TreeItem Child { get { return child; } }

        /// <summary>Next item on the same level.</summary>
        public TreeItem NextNode { get { return next; } }

        /// <summary>Previous item on the same level.</summary>
        public TreeItem PreviousNode { get { return previous; } }

        /// <summary>Last item on the same level as this one.</summary>
        public TreeItem LastNode
        {
            get
            {
                TreeItem last = this;
                while (last.next != null)
                    last = last.next;
                return last;
            }
        }

        /// <summary>
        /// The item after this one when the whole tree is walked in order (depth first, collapsed
        /// and hidden items included): the first child, else the next item on the same level, else
        /// the next item of the nearest ancestor that has one. Null at the end of the tree.
        /// </summary>
        public TreeItem NextSibling
        {
            get
            {
                if (child != null)
                    return child;
                for (TreeItem item = this; item != null; item = item.parent)
                {
                    if (item.next != null)
                        return item.next;
                }
                return null;
            }
        }

        /// <summary>Adds item as the first child of this one and returns it.</summary>
        public TreeItem Add(TreeItem item)
        {
            CheckNewChild(item);
            item.Detach();
            item.parent = this;
            item.next = child;
            if (child != null)
                child.previous = item;
            child = item;
            Changed(true);
            return item;
        }

        /// <summary>Adds item as the last child of this one and returns it.</summary>
        public TreeItem AddLast(TreeItem item)
        {
            CheckNewChild(item);
            item.Detach();
            item.parent = this;
            if (child == null)
                child = item;
            else
            {
                TreeItem last = child.LastNode;
                last.next = item;
                item.previous = last;
            }
            Changed(true);
            return item;
        }

        /// <summary>
        /// Puts item on the same level right after this one and returns it (null is ignored). An
        /// item that is already in a tree is moved.
        /// </summary>
        public TreeItem Insert(TreeItem item)
        {
            if (item == null)
                return null;
            if (parent == null)
                throw new InvalidOperationException("The root item has no siblings.");
            parent.CheckNewChild(item);
            if (item == this)
                return item;
            item.Detach();
            item.parent = parent;
            item.previous = this;
            item.next = next;
            if (next != null)
                next.previous = item;
            next = item;
            Changed(true);
            return item;
        }

        /// <summary>Puts item on the same level right before this one (used by drag and drop).</summary>
        internal TreeItem InsertBefore(TreeItem item)
        {
            if (parent == null)
                throw new InvalidOperationException("The root item has no siblings.");
            parent.CheckNewChild(item);
            if (item == this)
                return item;
            item.Detach();
            item.parent = parent;
            item.next = this;
            item.previous = previous;
            if (previous != null)
                previous.next = item;
            else
                parent.child = item;
            previous = item;
            Changed(true);
            return item;
        }

        /// <summary>Takes this item, with everything below it, out of its tree.</summary>
        public void Remove()
        {
            TreeControl tree = Tree;
            Detach();
            if (tree != null)
                tree.ItemsChanged(true);
        }

        /// <summary>Removes all children.</summary>
        public void Clear()
        {
            for (TreeItem item = child; item != null;)
            {
                TreeItem following = item.next;
                item.parent = item.next = item.previous = null;
                item = following;
            }
            child = null;
            Changed(true);
        }

        /// <summary>
        /// Sorts the children with the items' IComparable (items that are not IComparable compare
        /// as equal); a stable binary insertion sort. With recursive the children's children are
        /// sorted too.
        /// </summary>
        public void BinarySort(bool recursive)
        {
            var sorted = new List<TreeItem>();
            for (TreeItem item = child; item != null; item = item.next)
            {
                int low = 0, high = sorted.Count;
                while (low < high)
                {
                    int middle = (low + high) / 2;
                    if (Compare(item, sorted[middle]) < 0)
                        high = middle;
                    else
                        low = middle + 1;
                }
                sorted.Insert(low, item);
            }
            child = null;
            for (int index = 0; index < sorted.Count; index++)
            {
                TreeItem item = sorted[index];
                item.previous = index > 0 ? sorted[index - 1] : null;
                item.next = index + 1 < sorted.Count ? sorted[index + 1] : null;
                if (recursive)
                    item.BinarySort(true);
            }
            if (sorted.Count > 0)
                child = sorted[0];
            Changed(false);
        }

        /// <summary>
        /// Sets Selected on every item below this one. Hidden items are not selected, but are
        /// cleared when select is false.
        /// </summary>
        public void SelectNodes(bool select)
        {
            for (TreeItem item = child; item != null; item = item.next)
            {
                if (!select || !item.hidden)
                    item.selected = select;
                item.SelectNodes(select);
            }
            Changed(false);
        }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>The tree this item belongs to, found through its root, or null.</summary>
        internal TreeControl Tree
        {
            get
            {
                TreeItem top = this;
                while (top.parent != null)
                    top = top.parent;
                return top.Owner;
            }
        }

        internal bool IsAncestorOf(TreeItem item)
        {
            for (; item != null; item = item.parent)
            {
                if (item == this)
                    return true;
            }
            return false;
        }

        /// <summary>True when this item has a child that is not hidden.</summary>
        internal bool HasVisibleChildren
        {
            get
            {
                for (TreeItem item = child; item != null; item = item.next)
                {
                    if (!item.hidden)
                        return true;
                }
                return false;
            }
        }

        private static int Compare(TreeItem first, TreeItem second)
        {
            IComparable comparable = first as IComparable;
            return comparable == null ? 0 : comparable.CompareTo(second);
        }

        private void CheckNewChild(TreeItem item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (item.IsAncestorOf(this))
                throw new ArgumentException("An item cannot be placed below itself.", "item");
        }

        private void Detach()
        {
            if (parent != null)
            {
                if (previous != null)
                    previous.next = next;
                else
                    parent.child = next;
                if (next != null)
                    next.previous = previous;
            }
            parent = next = previous = null;
        }

        private void Changed(bool structure)
        {
            TreeControl tree = Tree;
            if (tree != null)
                tree.ItemsChanged(structure);
        }
    }
}
