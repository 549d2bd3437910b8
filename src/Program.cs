/*
 * Reads a named connection string from the configuration file and watches the Users select through
 * QueryNotification. Each change prints its Source, Type and Info until a key is pressed. Leaving
 * the using block then disposes the notifier, which stops the listener.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace Callabex.SqlServerDependency
{
    public static class Program
    {
        private const String APPKEY_CONNECTIONSTRING = "MyConnection";
        private const String SQL_SELECT = "SELECT [UserID], [Username], [Password] FROM dbo.[Users];";


        public static void Main(string[] args)
        {
            // If the name is missing from the configuration, the indexer gives null and this line
            // throws.
            String ConnectionString = ConfigurationManager.ConnectionStrings[APPKEY_CONNECTIONSTRING].ConnectionString;

            using (QueryNotification Notifier = new QueryNotification(ConnectionString, SQL_SELECT))
            {
                Notifier.OnChange += (sender, e) =>
                {
                    Console.WriteLine("Database changed: {0}={1}, {2}={3}, {4}={5}", "Source", e.Source, "Type", e.Type, "Info", e.Info);
                };

                Console.WriteLine("APP is start.");
                Console.WriteLine(" http://www.vendor.example 2016-10-13 A.D. 1395-07-22 Jalali.");
                Console.WriteLine();
                Console.WriteLine("press any key for exit...");
                Console.WriteLine("-------------------------");
                // Notifications print from callback threads while this call blocks.
                Console.ReadKey();
            }
        }
    }
}
