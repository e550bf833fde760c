/*
 * Reads the app's version code from the package manager and returns it as a decimal string.
 */
using System;
using LanneTo.Dependencies;
using Android.App;

namespace LanneTo.Droid.Dependencies
{
    public class BuildNumber : IBuildNumber
    {
        public string GetBuildNumber
        {
            get
            {
                var context = Android.App.Application.Context;
                return Convert.ToString(context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode);
            }
        }
    }
}
