using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace LanneTo.Dependencies
{
    /// <summary>
    /// Resolved through DependencyService, as ApiHelper does.
    /// </summary>
    public interface IBuildNumber
    {
        /// <summary>
        /// Has to hold an integer, because SaveNotificationRegistrationTokenAsync converts it with
        /// Convert.ToInt32.
        /// </summary>
        string GetBuildNumber { get; }
    }

    public interface IGallery
    {
        void SaveImageToGallery(string fileName, string subFolder, byte[] imageData);
        List<byte[]> GetImagesFromGallery(string subFolder);
    }

    public interface IKeepScreenOn
    {
        void SetKeepScreenOn(bool enable);
    }

    public interface IReadWritePermission
    {
        Task<PermissionStatus> CheckStatusAsync();
        Task<PermissionStatus> RequestAsync();
    }

    public interface IRecordPermission
    {
        Task<PermissionStatus> CheckStatusAsync();
        Task<PermissionStatus> RequestAsync();
    }
}
