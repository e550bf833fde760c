/*
 * Declares a Xamarin.Essentials permission for recording audio, which is asked for at runtime; the
 * array is built anew each time the property is read.
 */
using LanneTo.Dependencies;
using Xamarin.Essentials;
using System.Collections.Generic;

namespace LanneTo.Droid.Dependencies
{
    public class RecordPermission : Permissions.BasePlatformPermission, IRecordPermission
    {
        public override (string androidPermission, bool isRuntime)[]
            RequiredPermissions
        {
            get
            {
                List<(string androidPermission, bool isRuntime)> p =
                new List<(string androidPermission, bool isRuntime)>();
                p.Add((Android.Manifest.Permission.RecordAudio, true));
                return p.ToArray();
            }
        }
    }
}
