/*
 * Exposes one shared LicensingViewModel, created on first access, so every binding through this
 * locator gets the same instance.
 */
using System.Windows;

namespace Licensing.ViewModels
{
    public class ViewModelLocator
    {
        private static LicensingViewModel _licensingViewModel;
        
        /// <summary>
        ///     Instance of the Licensing view model
        /// </summary>
        public static LicensingViewModel LicensingViewModel
        {
            get
            {
                // The first read runs the constructor, which sends the user-count query.
                if (_licensingViewModel == null)
                    _licensingViewModel = new LicensingViewModel();
                return _licensingViewModel;
            }
        }
    }
}
