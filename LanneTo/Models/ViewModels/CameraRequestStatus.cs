namespace LanneTo.Models.ViewModels
{
    /// <summary>
    /// Values of CameraRequestViewModel.Status: a request stays Pending until the camera answers.
    /// </summary>
    public static class CameraRequestStatus
    {
        public const int Pending = 1;
        public const int Successful = 2;
        public const int Failed = 3;
    }
}
