/*
 * A tree node for a bindable menu. It holds three flags that raise change notifications, and an
 * optional list of child nodes of the same type. A subtree can be flattened into one list. It can
 * also be cut off, which removes its descendants from a separate flat collection of menu items so
 * that both stay in step.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using System.ComponentModel;
using LanneTo.Helpers;

namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class MenuViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Null and empty both mean the node has no children, and every recursive walk below checks
        /// for null before descending.
        /// </summary>
        public List<MenuViewModel> Children { get; set; }

        private bool selected;
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                OnPropertyChanged("Selected");
            }
        }

        private bool loading;
        public bool Loading
        {
            get
            {
                return loading;
            }
            set
            {
                loading = value;
                OnPropertyChanged("Loading");
            }
        }

        private bool multiSelectMode;
        public bool MultiSelectMode
        {
            get
            {
                return multiSelectMode;
            }
            set
            {
                multiSelectMode = value;
                OnPropertyChanged("MultiSelectMode");
            }
        }

        public void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Lists direct children first, then each child's descendants depth-first; for A with
        /// children B and C, where B has child D, the result is B, C, D, and a node with null
        /// Children yields an empty list.
        /// </summary>
        public List<MenuViewModel> GetAllChildrenRecursive()
        {
            var all = new List<MenuViewModel>();
            if (Children != null)
            {
                all.AddRange(Children);
                foreach (var child in Children)
                {
                    all.AddRange(child.GetAllChildrenRecursive());
                }
            }
            return all;
        }

        public void ClearAllChildrenRecursive(ObservableCollectionFast<MenuViewModel> menuItems)
        {
            // The flattened list must be taken before any Children is nulled, otherwise the walk
            // would stop at the first detached level and miss deeper nodes.
            var all = GetAllChildrenRecursive();
            foreach (var child in all)
            {
                child.Children = null;
            }
            Children = null;
            // RemoveRange is only called when there is something to remove, so a leaf node leaves
            // menuItems untouched.
            if (all?.Count > 0)
            {
                menuItems.RemoveRange(all);
            }
        }
    }
}
