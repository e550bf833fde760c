/*
 * Menu entry that copies a Product's ID and name once, at construction, and a null product throws.
 */
namespace LanneTo.Models.ViewModels
{
    public class ProductMenuViewModel : MenuViewModel
    {
        public string ProductID { get; set; }
        public string Name { get; set; }

        public ProductMenuViewModel(Product product)
        {
            ProductID = product.ProductID;
            Name = product.Name;
        }
    }
}
