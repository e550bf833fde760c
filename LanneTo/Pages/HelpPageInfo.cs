/*
 * Holds one help entry: its text and the image shown with it.
 */
using Acr.UserDialogs;
using Xamarin.Forms;

namespace LanneTo.Pages
{
	public class HelpPageInfo {
		public string Text { get; set; }

		public ImageSource ImageSource { get; set; }
	}
}
