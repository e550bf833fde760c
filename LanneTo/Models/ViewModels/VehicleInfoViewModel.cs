namespace LanneTo.Models.ViewModels
{
    /// <summary>
    /// Plain data holder. Its setters raise no change notification.
    /// </summary>
    public class VehicleInfoViewModel
    {
        #region Properties

        public string RegistrationFleetNum { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Colour { get; set; }
        public string VIN { get; set; }

        #endregion
    }
}
