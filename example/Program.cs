/*
 * Builds a T2ServerManager for one connection name and prints its server name, addresses,
 * connection string, registry refresh time and any ping failure to the console.
 */
using System;
using T2_SVR;

namespace T2Example
{
    /// <summary>
    /// Plays the part of a program that reaches its database through T2ServerManager.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first command-line argument picks the connection name; with no arguments the
            // name T2DB is used.
            string name = args.Length > 0 ? args[0] : "T2DB";
            T2ServerManager manager = new T2ServerManager(name);

            Console.WriteLine("ServerName: " + manager.ServerName);
            Console.WriteLine("IPV4Address: " + manager.IPV4Address);
            Console.WriteLine("dBConnectionString: " + manager.dBConnectionString);
            Console.WriteLine("RegIPV4Address: " + manager.RegIPV4Address);
            Console.WriteLine("RegIPV4AddressRefresh: " + manager.RegIPV4AddressRefresh);
            Console.WriteLine("PingException: " + (manager.PingException == null ? "none" : manager.PingException.Message));
        }
    }
}
