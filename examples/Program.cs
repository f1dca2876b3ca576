// Does the Silverlight plug-in's part: starts the licence page with the page's address and the products (the init
// params) that it is given, waits until the page has loaded, and prints what the page then shows.
//   dotnet run --project examples -- <page address> <product>...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Licensing;
using Licensing.ViewModels;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            LicensingViewModel page = Start(new Uri(args[0]), args.Skip(1));
            OnUiThread(() =>
            {
                Console.WriteLine("Organization: " + page.StrORG);
                Console.WriteLine("Products: " + string.Join(", ", page.InstalledProducts));
                Console.WriteLine("Selected product: " + page.SelectedProduct);
                Console.WriteLine("Active users: " + page.LicensedUsersCount);
            });
        }

        /// <summary>
        /// On the UI thread: sets the page's address and init params, creates App and raises Startup; then waits until
        /// the page has loaded, and hands out the page's view model.
        /// </summary>
        public static LicensingViewModel Start(Uri source, IEnumerable<string> products)
        {
            LicensingViewModel page = null;
            OnUiThread(() =>
            {
                App app = new App();
                app.Host.Source = source;
                foreach (string product in products)
                    app.Host.InitParams.Add(product, "");
                app.RaiseStartup();
                page = (LicensingViewModel)((MainPage)app.RootVisual).DataContext;
            });
            WaitUntilLoaded(page);
            return page;
        }

        public static void WaitUntilLoaded(LicensingViewModel page)
        {
            bool busy = true;
            for (int tries = 0; busy; tries++)
            {
                if (tries == 500)
                    throw new TimeoutException("The page did not load within 10 s.");
                Thread.Sleep(20);
                OnUiThread(() => busy = page.ShowBusyIndicator);
            }
        }

        public static void OnUiThread(Action work)
        {
            Deployment.Current.Dispatcher.Send(state => work(), null);
        }
    }
}
