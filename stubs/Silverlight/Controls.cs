// Stand-in for the Silverlight plug-in's controls (System.Windows.Controls): only the types that the page's code names.
// It builds no controls and evaluates no bindings.
using System.Linq;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
        /// <summary>
        /// Reads the page's embedded XAML only for the view model that it declares as DataContext, and creates it.
        /// </summary>
        public void InitializeComponent()
        {
            Type page = GetType();
            XElement viewModel = XDocument.Load(page.Assembly.GetManifestResourceStream(page.FullName + ".xaml")).Descendants()
                .First(element => element.Name.LocalName.EndsWith(".DataContext")).Elements().First();
            string clrNamespace = viewModel.Name.NamespaceName.Substring("clr-namespace:".Length);
            DataContext = Activator.CreateInstance(page.Assembly.GetType(clrNamespace + "." + viewModel.Name.LocalName, true));
        }
    }

    public class ComboBox : FrameworkElement
    {
        public object SelectedItem { get; set; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
    }
}
