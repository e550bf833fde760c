/*
 * Describes one product with its string ID, names, list ID, display order and logo data.
 * ButtonLogoData starts empty, while Departments stays null until it is set.
 */
using System.Collections.Generic;
using Xamarin.Forms.Internals;

namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class Product
    {
        public string ProductID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<Department> Departments { get; set; }
        public int ProdLstID { get; set; }
        public int DisplayOrder { get; set; }

        public string ButtonLogoData { get; set; } = "";
    }
}
