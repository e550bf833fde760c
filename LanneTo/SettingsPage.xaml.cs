/*
 * Shows settings bound to a view model that is handed this page's navigation.
 */
using LanneTo.Models.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo
{
	public partial class SettingsPage : ContentPage
	{
		public SettingsPage()
		{
			InitializeComponent();
            BindingContext = new SettingsViewModel(Navigation);
		}
	}
}
