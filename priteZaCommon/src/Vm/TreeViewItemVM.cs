using System.Collections.ObjectModel;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// A node of the tree of monitored objects: a server, a database, or one of their parts.
    /// Children are found by their type name (TVIHelper.GetTVIChildVm).
    /// </summary>
    public class TreeViewItemVM
    {
        public TreeViewItemVM Parent { get; set; }

        public ObservableCollection<TreeViewItemVM> Children { get; } = new ObservableCollection<TreeViewItemVM>();

        /// <summary>
        /// Adds a child and makes this node its parent.
        /// </summary>
        protected T AddChild<T>(T child) where T : TreeViewItemVM
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }
    }
}
