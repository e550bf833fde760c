using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class AreaContainer
    {
        #region Constructor

        /// <summary>
        /// Pairs a vehicle ID with its list of areas; the list is held as given, not copied.
        /// </summary>
        public AreaContainer(int vehicleID, List<Area> areas)
        {
            VehicleID = vehicleID;
            Areas = areas;
        }

        #endregion

        #region Properties

        public int VehicleID { get; set; }
        public List<Area> Areas { get; set; }

        #endregion
    }

    public class ExceptionTypeContainer
    {
        #region Constructor

        /// <summary>
        /// Pairs a vehicle ID with its list of exception types; the list is held as given, not
        /// copied.
        /// </summary>
        public ExceptionTypeContainer(int vehicleID, List<ExceptionType> exceptionTypes)
        {
            VehicleID = vehicleID;
            ExceptionTypes = exceptionTypes;
        }

        #endregion

        #region Properties

        public int VehicleID { get; set; }
        public List<ExceptionType> ExceptionTypes { get; set; }

        #endregion
    }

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
