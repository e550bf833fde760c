/*
 * Builds a picker with one tappable logo for each of the current user's products. Tapping a logo
 * makes that product current, saves the user and closes the page.
 */
using System;
using System.IO;
using System.Linq;
using Acr.UserDialogs;
using LanneTo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProductSelectionPage : ContentPage
	{
		public bool IsModal { get; set; }

		public ProductSelectionPage()
		{
			InitializeComponent();

			foreach (var product in User.Current.Products)
			{			
				// A product without logo data gets no button, so it can't be chosen here.
				if (!string.IsNullOrEmpty(product.ButtonLogoData))
	            {
					// Everything up to the first comma is dropped, so "data:image/png;base64,AAAA"
					// decodes "AAAA". With no comma, IndexOf returns -1 and the whole string is
					// decoded. Invalid base64 throws inside the constructor.
					var imageBytes = Convert.FromBase64String(product.ButtonLogoData.Substring(product.ButtonLogoData.IndexOf(',') + 1));
					// Each load of the logo reads its own stream of the bytes.
					var image = ImageSource.FromStream(() => (new MemoryStream(imageBytes)));
					if (image != null)
					{
						Image ProductImage = new Image { Source = image, Aspect = Aspect.AspectFit };
						ProductImage.WidthRequest = 200;
						ProductImage.HeightRequest = 80;
						ProductImage.HorizontalOptions = LayoutOptions.Center;
						var imageTapGestureRecogniser = new TapGestureRecognizer
						{
							NumberOfTapsRequired = 1
						};
						imageTapGestureRecogniser.Tapped += (s, e) =>
						{
							// SingleOrDefault throws if two products share a ProdLstID.
							User.Current.Product = User.Current.Products.Where(x => x.ProdLstID == product.ProdLstID).SingleOrDefault();
							User.UpdateStoredUser();

							// IsModal must match how this page was shown: modal or pushed.
							if (IsModal)
								Navigation.PopModalAsync(false);
							else
								Navigation.PopAsync(false);
						};
						ProductImage.GestureRecognizers.Add(imageTapGestureRecogniser);

						ImageStack.Children.Add(ProductImage);
                    }
				}
			}
		}
	}
}
