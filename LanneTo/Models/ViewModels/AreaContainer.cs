using System.Collections.Generic;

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
}
