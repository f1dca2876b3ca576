/*
 * Holds one product name in a plain property that raises no change notification.
 */
using System.Windows;

namespace Licensing
{
    public class Product
    {
        private string _productName;
        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }
    }
}
