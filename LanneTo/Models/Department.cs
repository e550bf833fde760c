/*
 * Holds a department's ID, name and vehicle count, all set through the one constructor. Preserve
 * with AllMembers keeps every member from being removed by the Xamarin linker.
 */
using Xamarin.Forms.Internals;
namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class Department
    {
        public int DepartmentID { get; set; }
        public string DepartmentName { get; set; }
        public int VehicleCount { get; set; }

        public Department(int departmentID, string departmentName, int vehicleCount)
        {
            DepartmentID = departmentID;
            DepartmentName = departmentName;
            VehicleCount = vehicleCount;
        }
    }
}
