/*
 * Reads the "osm" connection string and the BaseAddress setting from App.config. It stores the
 * connection string in OsmService's static ConnectionString, then serves OsmService over a
 * WebServiceHost until a console line is read.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.ServiceModel.Web;

namespace osm2mssql.RestService
{
    public static class Program
    {
        /// <summary>
        /// Self-hosts OsmService at the base address of App.config until Enter is pressed.
        /// </summary>
        public static void Main()
        {
            // The property is static and shared by every OsmService instance the host creates, so
            // it is set before the host opens.
            OsmService.ConnectionString = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["osm"].ConnectionString);
            var baseAddress = new Uri(ConfigurationManager.AppSettings["BaseAddress"]);
            using (var host = new WebServiceHost(typeof(OsmService), baseAddress))
            {
                host.Open();
                Console.WriteLine("OsmService listens at {0}; press Enter to stop.", baseAddress);
                // ReadLine blocks the main thread, and leaving the using block disposes the host,
                // which closes it.
                Console.ReadLine();
            }
        }
    }
}
