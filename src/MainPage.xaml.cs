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
    }
}
