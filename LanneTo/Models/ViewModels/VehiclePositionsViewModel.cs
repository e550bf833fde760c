using System.Collections.Generic;

namespace LanneTo.Models.ViewModels
{
    public class VehiclePositionsViewModel
    {
        #region Properties

        public int VehicleID { get; set; }
        public VehicleViewModel Vehicle { get; set; }
        public string Registration { get; set; }
        public string FleetNum { get; set; }
        /// <summary>
        /// The fleet number is added in brackets only when present, so "AB12" with fleet "7" gives
        /// "AB12 (7)" and with none gives "AB12".
        /// </summary>
        public string RegistrationFleetNum { get { return Registration + (!string.IsNullOrEmpty(FleetNum) ? $" ({FleetNum})" : ""); } }
        public List<VehiclePositionViewModel> VehiclePositions { get; set; }

        #endregion
    }
}
