/*
 * Tests the licensing page end to end against the CRM stub, with the page built as the example
 * builds it. The constructor starts a fresh CrmServer on a free loopback port and seeds seven
 * system users. It also sends standard output, where the MessageBox stub writes, and standard
 * error, where the HtmlPage stub writes scripts, into StringWriters that the assertions read.
 * Every action on the page and every later read of the writers goes through Program.OnUiThread, so
 * it runs after the callbacks already queued on the dispatcher.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using Licensing.ViewModels;
using Stubs;
using Xunit;

namespace Licensing.Tests
{
    // Each test starts the page as the example does, against the CRM stand-in on a free port with its own data.
    // The tests share the plug-in's static state, so they stay in this one class, whose tests xunit runs one at a time.
    public class LicensingPageTests
    {
        private readonly CrmServer _crm;
        private readonly Uri _address;
        private readonly StringWriter _messages = new StringWriter();
        private readonly StringWriter _hostingPage = new StringWriter();

        public LicensingPageTests()
        {
            // FreePort releases its port before returning, so the port is only likely to be free
            // when CrmServer binds to it.
            int port = FreePort();
            _crm = new CrmServer(port);
            _crm.Start();
            // The segment before WebResources is what ServerUtility reads as the organization, so
            // the service address becomes /Contoso/XRMServices/... on this stub's port.
            _address = new Uri("http://127.0.0.1:" + port + "/Contoso/WebResources/lantebex_/Licensing.html");
            foreach (string fullname in new[] { "Active One", "Active Two", "Support User", "Delegated Admin" })
                AddUser(fullname, false, 0, 0);
            AddUser("Disabled", true, 0, 0);
            AddUser("Administrative", false, 1, 0);
            AddUser("Non-interactive", false, 0, 4);
            // Console.SetOut is process-wide, so messages from the MessageBox stub end up in
            // _messages.
            Console.SetOut(_messages);
            Console.SetError(_hostingPage);
        }

        [Fact]
        public void StartShowsTheOrganizationTheProductsAndTheActiveUsers()
        {
            // The products are given in this order so that the test can show that the order is
            // kept and that the first product is selected.
            LicensingViewModel page = Program.Start(_address, new[] { "Product B", "Product A" });

            Assert.Equal("Contoso", page.StrORG);
            Assert.Equal(new[] { "Product B", "Product A" }, page.InstalledProducts);
            Assert.Equal("Product B", page.SelectedProduct);
            // The assertion expects two of the seven seeded users to be counted.
            Assert.Equal(2, page.LicensedUsersCount);
        }

        [Fact]
        public void ViewModelLocatorHandsOutOneSharedViewModel()
        {
            Program.Start(_address, new[] { "Product A" });
            LicensingViewModel first = null, second = null;
            Program.OnUiThread(() => { first = ViewModelLocator.LicensingViewModel; second = ViewModelLocator.LicensingViewModel; });

            Assert.NotNull(first);
            Assert.Same(first, second);
        }

        [Fact]
        public void ChoosingAProductLoadsItsStoredLicence()
        {
            // The stored record for Product A has an empty key and allows one user, and choosing
            // that product is expected to warn that the limit is exceeded.
            _crm.Add("lantebex_licensing", ("lantebex_name", "Product A"), ("lantebex_licensekey", ""), ("lantebex_licensedusers", 1));
            LicensingViewModel page = Program.Start(_address, new[] { "Product A", "Product B" });

            Choose(page, "Product A");
            Assert.Equal(1, page.UsersCount);
            Assert.Contains("Licensed users limit exceeded", _messages.ToString());

            // Product B has no stored record, so the key and user count are expected to go back to
            // empty and zero while both products stay listed.
            Choose(page, "Product B");
            Assert.Equal("", page.StrKey);
            Assert.Equal(0, page.UsersCount);
            Assert.Equal(2, page.InstalledProducts.Count);
        }

        [Fact]
        public void EnteringAKeyShowsItsLicenceType()
        {
            LicensingViewModel page = Program.Start(_address, new[] { "Product A" });

            EnterKey(page, "not a licence key");
            Assert.Equal("Trial", page.IsTrial);
            Assert.Null(page.Date);

            EnterKey(page, "not a key");
            Assert.Equal("Full", page.IsTrial);
            Assert.Equal(0, page.UsersCount);
        }

        [Fact]
        public void SavingTakesAProductAndALicenceThatTheCheckAccepts()
        {
            // With no init params no product can be chosen, so running the command is expected to
            // ask for one.
            LicensingViewModel page = Program.Start(_address, new string[0]);
            Program.OnUiThread(() => page.CreateRecordCommand.Execute(null));
            Assert.Contains("Please Select a Product", _messages.ToString());

            // Start creates a new App, and Application.Current then refers to it.
            page = Program.Start(_address, new[] { "Product A" });
            Choose(page, "Product A");
            Assert.False(page.CreateRecordCommand.CanExecute(null));

            EnterKey(page, "not a key");
            Assert.True(page.CreateRecordCommand.CanExecute(null));
            // The LicenseHelper stub refuses every key. Saving is therefore expected to report a
            // licence error, clear the busy indicator and store no lantebex_licensing record.
            Program.OnUiThread(() => page.CreateRecordCommand.Execute(null));
            Assert.Contains("A license error has occurred", _messages.ToString());
            Assert.False(page.ShowBusyIndicator);
            Assert.DoesNotContain(_crm.Entities, entity => entity.LogicalName == "lantebex_licensing");
        }

        [Fact]
        public void AnUnhandledErrorIsReportedToTheHostingPage()
        {
            // The test expects choosing Product A with this stored key to throw on the UI thread;
            // the dispatcher hands the exception to Application.UnhandledException.
            _crm.Add("lantebex_licensing", ("lantebex_name", "Product A"), ("lantebex_licensekey", "an unreadable stored key"), ("lantebex_licensedusers", 5));
            LicensingViewModel page = Program.Start(_address, new[] { "Product A" });

            Choose(page, "Product A");
            Program.OnUiThread(() => { }); // the report is queued behind the work that failed
            Assert.Contains("throw new Error(\"Unhandled Error in Silverlight Application ", _hostingPage.ToString());
        }

        [Fact]
        public void EachCrmCallReachesItsOwnCallbackOnTheSharedClient()
        {
            _crm.Add("lantebex_licensing", ("lantebex_name", "Product A"), ("lantebex_licensekey", ""), ("lantebex_licensedusers", 1));
            _crm.Add("lantebex_licensing", ("lantebex_name", "Product B"), ("lantebex_licensekey", ""), ("lantebex_licensedusers", 3));
            LicensingViewModel page = Program.Start(_address, new[] { "Product A", "Product B" });

            // Both choices are in flight at once: only A's answer, reaching A's callback alone, warns.
            Program.OnUiThread(() => { page.ProductChangedCommand.Execute("Product A"); page.ProductChangedCommand.Execute("Product B"); });
            string messages = "";
            // Each poll reads the writer through the UI thread, so it sees messages written by
            // callbacks. The result of SpinUntil is ignored, so after 10 s without a warning the
            // assertion below fails with no match.
            SpinWait.SpinUntil(() =>
            {
                Program.OnUiThread(() => messages = _messages.ToString());
                return messages.Contains("Licensed users limit exceeded");
            }, 10000);
            // Exactly one warning shows that B's answer, which carries its own UserState, did not
            // also run A's callback.
            Assert.Single(Regex.Matches(messages, "Licensed users limit exceeded"));
        }

        [Fact]
        public void WithTheCrmUnreachableThePageStillListsTheProducts()
        {
            // A second free port has no listener, so every CRM call fails and the callbacks get
            // null. The page is still expected to list the init-param products and count zero
            // users.
            LicensingViewModel page = Program.Start(new Uri("http://127.0.0.1:" + FreePort() + "/Contoso/WebResources/lantebex_/Licensing.html"), new[] { "Product A" });

            Assert.Equal(new[] { "Product A" }, page.InstalledProducts);
            Assert.Equal(0, page.LicensedUsersCount);
        }

        private void AddUser(string fullname, bool isdisabled, int caltype, int accessmode)
        {
            _crm.Add("systemuser", ("fullname", fullname), ("isdisabled", isdisabled),
                ("caltype", new SilverlightCRMHelper.Model.OptionSetValue { Value = caltype }), ("accessmode", new SilverlightCRMHelper.Model.OptionSetValue { Value = accessmode }));
        }

        private static void Choose(LicensingViewModel page, string product)
        {
            Program.OnUiThread(() => page.ProductChangedCommand.Execute(product));
            Program.WaitUntilLoaded(page);
        }

        // As the TextBox's binding sets it: the binding swallows the setter's exception.
        private static void EnterKey(LicensingViewModel page, string key)
        {
            // Runs on the UI thread because the setter runs there when a binding sets it.
            Program.OnUiThread(() => { try { page.StrKey = key; } catch (Exception) { } });
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the listener releases it for
            // CrmServer; another process could take it in between.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
