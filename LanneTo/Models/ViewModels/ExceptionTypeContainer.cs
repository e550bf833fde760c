using System.Collections.Generic;

namespace LanneTo.Models.ViewModels
{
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
}
