/*
 * Turns the device display's keep-screen-on flag on or off through Xamarin.Essentials.
 */
using LanneTo.Dependencies;
using Xamarin.Essentials;

namespace LanneTo.Droid.Dependencies
{
    public class KeepScreenOn : IKeepScreenOn
    {
        public void SetKeepScreenOn(bool enable)
        {
            DeviceDisplay.KeepScreenOn = enable;
        }
    }
}
