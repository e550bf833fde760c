/*
 * Picks a list-cell template for each bound item by its exact runtime type, using templates read
 * from application resources once at construction. Alert view models get one of two templates
 * depending on two of their fields, a null item gets no template, and any unmatched type falls
 * back to the general alert template.
 */
using Xamarin.Forms;
using LanneTo.Models;
using LanneTo.Models.ViewModels;

namespace LanneTo
{
    public class VehicleDataTemplateSelector : DataTemplateSelector
    {
        
        public DataTemplate RootMenuItemDataTemplate { get; set; }
        public DataTemplate ProductTemplate { get; set; }
        public DataTemplate DepartmentTemplate { get; set; }
        public DataTemplate VehicleTemplate { get; set; }
        public DataTemplate TripTemplate { get; set; }
        public DataTemplate AlertDataTemplate { get; set; }
        public DataTemplate AlertGeneralDataTemplate { get; set; }
        public DataTemplate CommsGroupDataTemplate { get; set; }

        /// <summary>
        /// Application.Current and its resources must be set up before this selector is created,
        /// and an entry that is not a DataTemplate leaves its property null because of the as cast.
        /// </summary>
        public VehicleDataTemplateSelector()
        {            
            RootMenuItemDataTemplate = Application.Current.Resources["RootMenuItemDataTemplate"] as DataTemplate;
            ProductTemplate = Application.Current.Resources["ProductDataTemplate"] as DataTemplate;
            DepartmentTemplate = Application.Current.Resources["DepartmentDataTemplate"] as DataTemplate;
            VehicleTemplate = Application.Current.Resources["VehicleDataTemplate"] as DataTemplate;
            TripTemplate = Application.Current.Resources["TripDataTemplate"] as DataTemplate;
            AlertDataTemplate = Application.Current.Resources["AlertDataTemplate"] as DataTemplate;
            AlertGeneralDataTemplate = Application.Current.Resources["AlertGeneralDataTemplate"] as DataTemplate;
            CommsGroupDataTemplate = Application.Current.Resources["CommsGroupDataTemplate"] as DataTemplate;
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item == null) return null;

            // Exact type equality is used, so a subclass of any listed type falls through to the
            // default at the end.
            if (item.GetType() == typeof(RootMenuItem))
                return RootMenuItemDataTemplate;
            if (item.GetType() == typeof(ProductMenuViewModel))
                return ProductTemplate;
            if (item.GetType() == typeof(DepartmentMenuViewModel))
                return DepartmentTemplate;
            if (item.GetType() == typeof(VehicleMenuViewModel))
                return VehicleTemplate;
            if (item.GetType() == typeof(TripMenuViewModel))
                return TripTemplate;
            if (item.GetType() == typeof(AlertViewModel))
            {
                AlertViewModel alert = item as AlertViewModel;
                // ExceptionType 0 with NotifType 1 selects the general template; any other pair,
                // such as 0 and 2, selects the standard alert template.
                if (alert.ExceptionType == 0 && alert.NotifType == 1)
                    return AlertGeneralDataTemplate;
                else
                    return AlertDataTemplate;
            }
            if (item.GetType() == typeof(GroupModel))
                return CommsGroupDataTemplate;

            // Unmatched types reuse the general alert template instead of returning null.
            return AlertGeneralDataTemplate;
        }
    }
}
