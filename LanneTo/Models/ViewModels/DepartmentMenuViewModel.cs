/*
 * Menu entry that copies a Department's ID, name and vehicle count once, at construction. Later
 * changes to the Department do not appear here, and a null department throws.
 */
using Xamarin.Forms.Internals;

namespace LanneTo.Models.ViewModels
{
    [Preserve(AllMembers = true)]
    public class DepartmentMenuViewModel : MenuViewModel
    {
        public int DepartmentID { get; set; }
        public string Name { get; set; }
        public int VehicleCount { get; set; }

        public DepartmentMenuViewModel(Department department)
        {
            DepartmentID = department.DepartmentID;
            Name = department.DepartmentName;
            VehicleCount = department.VehicleCount;
        }
    }
}
