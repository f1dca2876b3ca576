// Stand-in for the Silverlight plug-in's bridge to the hosting web page (System.Windows.Browser): a script that the page
// runs in the hosting page is written to standard error.
namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        private static readonly HtmlWindow window = new HtmlWindow();

        public static HtmlWindow Window
        {
            get { return window; }
        }
    }

    public class HtmlWindow
    {
        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }
}
