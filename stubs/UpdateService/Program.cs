// Stand-in for the update service, the maker's server, which can't be had here. It hosts the
// client's own IService contract with basicHttpBinding on the loopback address that App.config
// names ("Address"), and answers from catalog.xml beside it (or the catalog given as the first
// argument). Start: mono UpdateService.exe [catalog.xml]
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;

namespace UpdateService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string catalog = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.xml");
            using (ServiceHost host = Open(new Uri(ConfigurationManager.AppSettings["Address"]), catalog))
            {
                Console.WriteLine("Update service stand-in listening on " + host.BaseAddresses[0] + "; Enter stops it.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Opens the service at address, answering from the catalog file.
        /// </summary>
        public static ServiceHost Open(Uri address, string catalogPath)
        {
            ServiceHost host = new ServiceHost(new CatalogService(catalogPath), address);
            host.AddServiceEndpoint(typeof(WELDETEC.Soft32Updater.WebFramework.Soft32WcfService.IService), new BasicHttpBinding(), string.Empty);
            host.Open();
            return host;
        }
    }
}
