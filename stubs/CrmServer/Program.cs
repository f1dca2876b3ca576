// Starts the CRM organization service stand-in on 127.0.0.1:<port> (its argument) with the system users of
// systemusers.csv, until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SilverlightCRMHelper.Model;

namespace Stubs
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            CrmServer server = new CrmServer(int.Parse(args[0]));
            // Columns: fullname (string), isdisabled (bool), caltype and accessmode (OptionSetValue).
            foreach (string[] user in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "systemusers.csv")).Skip(1).Select(line => line.Split(',')))
            {
                server.Add("systemuser", ("fullname", user[0]), ("isdisabled", bool.Parse(user[1])),
                    ("caltype", new OptionSetValue { Value = int.Parse(user[2]) }), ("accessmode", new OptionSetValue { Value = int.Parse(user[3]) }));
            }
            server.Start();
            Console.WriteLine("CRM organization service stand-in at http://127.0.0.1:" + args[0] + "/<organization>/XRMServices/2011/Organization.svc/web");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
