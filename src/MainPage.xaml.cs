/*
 * Code-behind for the licensing view. Changing the product combo box passes the selected item to
 * the view model's ProductChangedCommand, which clears the key fields and queries that product's
 * stored licence.
 */
using System.Windows;
using System.Windows.Controls;
using EditableGridSettings.Configurations;
using Licensing.ViewModels;

namespace Licensing
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
        }

        // Loads the chosen product's stored licence.
        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Assumes the combo box's DataContext is the LicensingViewModel. The selected item
            // reaches SetLicenseKey, which turns it into text with ToString.
            ComboBox comboBox = (ComboBox)sender;
            ((LicensingViewModel)comboBox.DataContext).ProductChangedCommand.Execute(comboBox.SelectedItem);
        }
    }
}
