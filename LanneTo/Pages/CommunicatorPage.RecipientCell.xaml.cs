/*
 * Builds the template for one row of the recipients' status popup. Each row shows the name on the
 * left and the status in bold in a fixed column on the right. The grid sits inside a stack whose
 * padding depends on the platform.
 */
using Xamarin.Forms;

namespace LanneTo.Pages
{
	public partial class CommunicatorPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
	{
		static DataTemplate CreateRecipientTemplate()
		{
			// Builds a row of the recipients' status popup. Each recipient must expose Name and
			// Status properties, because the bindings look them up by string.
			return new DataTemplate(() =>
			{
				// There is one row, 20 units high. The name column takes all remaining width and
				// the status column is fixed at 80 units.
				Grid grid = new Grid
				{
					RowDefinitions =
					{
						new RowDefinition { Height = new GridLength(20) },
					},
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = new GridLength(80) }
					}
				};

				var nameLabel = new Label { TextColor = Color.White };
				nameLabel.SetBinding(Label.TextProperty, "Name");
				grid.Children.Add(nameLabel, 0, 0);

				var statusLabel = new Label
				{
					HorizontalOptions = LayoutOptions.Start,
					FontSize = 13,
					FontAttributes = FontAttributes.Bold,
					TextColor = Color.White
				};
				statusLabel.SetBinding(Label.TextProperty, "Status");
				grid.Children.Add(statusLabel, 1, 0);

				var stack = new StackLayout();
				// Only iOS and Android get explicit padding. iOS uses less at the top. Any other
				// platform keeps the stack's default padding.
				if (Device.RuntimePlatform == Device.iOS)
					stack.Padding = new Thickness(8, 2, 8, 8);
				else if (Device.RuntimePlatform == Device.Android)
					stack.Padding = new Thickness(8, 8, 8, 8);
				stack.Children.Add(grid);

				return new ViewCell { View = stack };
			});
		}
	}
}
