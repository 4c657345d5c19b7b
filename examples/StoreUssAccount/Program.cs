using System;
using QuaneTia.AdConnector;
using QuaneTia.CommonUtils.Extenders;
using QuaneTia.Uss.AdConnectorSetupTool.Model;

namespace StoreUssAccount
{
    /// <summary>
    /// Stores a USS account in the registry the way the setup tool's Add button does (the WPF tool
    /// needs Windows): StoreUssAccount &lt;user&gt; &lt;password&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: StoreUssAccount <user> <password>");
                return 1;
            }

            var storage = new UssAccountStorage(new InstanceSettings());
            // The tool lists the stored accounts before Add, which then writes them all back.
            storage.GetAll();
            var added = storage.AddOrUpdate(new UssAccount { Name = args[0], Password = args[1].ConvertToSecureString() });
            Console.WriteLine((added ? "Added" : "Updated") + " USS account " + args[0]);
            return 0;
        }
    }
}
