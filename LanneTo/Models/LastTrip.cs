/*
 * Keeps a product ID, a vehicle view model and a trip ID together.
 */
using LanneTo.Models.ViewModels;

namespace LanneTo.Models
{
    public class LastTrip
    {
        public string ProductID { get; set; }
        public VehicleViewModel Vehicle { get; set; }
        public double TripID { get; set; }
    }
}
