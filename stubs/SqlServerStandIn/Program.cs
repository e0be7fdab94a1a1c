// Stand-in for SQL Server: no SQL Server can be had on these machines, so this program listens on a
// loopback port, speaks TDS to System.Data.SqlClient and hands every request to MariaDB.
// Arguments: [porta (default 14330)] [servidor MariaDB (127.0.0.1)] [porta MariaDB (3306)].
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string servidorMariaDB = args.Length > 1 ? args[1] : "127.0.0.1";
            int portaMariaDB = args.Length > 2 ? int.Parse(args[2]) : 3306;

            ServidorTds servidor = new ServidorTds(servidorMariaDB, portaMariaDB);
            porta = servidor.Iniciar(porta);
            Console.WriteLine("Stand-in do SQL Server em 127.0.0.1," + porta + " -> MariaDB " + servidorMariaDB + ":" + portaMariaDB);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
