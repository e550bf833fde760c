/*
 * Shows a toast through the shared UserDialogs instance, with its background coloured by message
 * kind and white text for every kind.
 */
using System.Drawing;
using Acr.UserDialogs;
using LanneTo.Helpers;

namespace LanneTo.Helpers
{
    public class Dialog
    {
        public enum MessageType
        {
            Information, Message, Warning, Error
        }

        public static void ShowToast(string message, MessageType type, int duration = 5000)
        {
            var toast = new ToastConfig(message);
            toast.SetDuration(duration);
            // UWP shows the toast at the bottom, and every other platform shows it at the top.
            toast.Position = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.UWP ? ToastPosition.Bottom : ToastPosition.Top;
            // Each named type maps to one background colour. An integer cast to MessageType
            // outside the four names keeps the ToastConfig default background.
            if (type == MessageType.Information)
            {
                toast.SetBackgroundColor(Color.LightBlue);
            } else if (type == MessageType.Message)
            {
                toast.SetBackgroundColor(Color.Black);
            }
            else if (type == MessageType.Warning)
            {
                toast.SetBackgroundColor(Color.Orange);
            }
            else if (type == MessageType.Error)
            {
                toast.SetBackgroundColor(Color.DarkRed);
            }
            toast.SetMessageTextColor(Color.White);
            UserDialogs.Instance.Toast(toast);
        }
    }
}
