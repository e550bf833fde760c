/*
 * Declares a Xamarin.Essentials permission that covers reading and writing external storage, for
 * use with its check and request calls.
 */
using LanneTo.Dependencies;
using Xamarin.Essentials;
using System.Collections.Generic;

namespace LanneTo.Droid.Dependencies
{
    public class ReadWriteStoragePermission : Permissions.BasePlatformPermission, IReadWritePermission
    {
        public override (string androidPermission, bool isRuntime)[]
            RequiredPermissions
        {
            get
            {
                List<(string androidPermission, bool isRuntime)> p =
                new List<(string androidPermission, bool isRuntime)>();
                // Both entries are marked as runtime permissions, so the user is asked for them
                // and they are not granted only at install.
                p.Add((Android.Manifest.Permission.ReadExternalStorage, true));
                p.Add((Android.Manifest.Permission.WriteExternalStorage, true));
                return p.ToArray();
            }
        }
    }
}
