/*
 * A top-level menu entry whose Name is fetched on each read, so it follows the current resource
 * culture. Collapse clears Expanded before passing the shared menu list to the inherited recursive
 * clear.
 */
using System;
using Xamarin.Forms;
using LanneTo.Helpers;
using Resx = LanneTo.Resx;
namespace LanneTo.Models
{
    public class RootMenuItem : MenuViewModel
    {
        public string NameResx { get; set; }

        public string Name
        {
            // ResourceManager.GetString returns null when no resource has the key NameResx.
            get { return Resx.AppResources.ResourceManager.GetString(NameResx, Resx.AppResources.Culture); }
        }
        public ImageSource RootImage { get; set; }
        public string Action { get; set; }
        public bool Expanded { get; set; }

        public void Collapse(ObservableCollectionFast<MenuViewModel> menuItems)
        {
            Expanded = false;

            ClearAllChildrenRecursive(menuItems);
        }
    }
}
