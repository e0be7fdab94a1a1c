// Stand-in for SQL Server: no SQL Server can be had on these machines. This listener accepts TDS
// clients on a loopback port and gives each one a SessaoTds with its own MariaDB session.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class ServidorTds
    {
        #region Propriedades

        private TcpListener _Ouvinte;
        private string _ServidorMariaDB;
        private int _PortaMariaDB;
        #endregion

        #region Métodos

        public ServidorTds(string pServidorMariaDB, int pPortaMariaDB)
        {
            // VarChar values come in the code page of the collation sent at login (1252).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            this._ServidorMariaDB = pServidorMariaDB;
            this._PortaMariaDB = pPortaMariaDB;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at pPorta (0 takes a free port) and returns the port.
        /// </summary>
        public int Iniciar(int pPorta)
        {
            this._Ouvinte = new TcpListener(IPAddress.Loopback, pPorta);
            this._Ouvinte.Start();
            Thread t = new Thread(this.Aceitar);
            t.IsBackground = true;
            t.Start();
            return ((IPEndPoint)this._Ouvinte.LocalEndpoint).Port;
        }

        private void Aceitar()
        {
            while (true)
            {
                TcpClient cliente = this._Ouvinte.AcceptTcpClient();
                SessaoTds sessao = new SessaoTds(cliente, this._ServidorMariaDB, this._PortaMariaDB);
                Thread t = new Thread(sessao.Atender);
                t.IsBackground = true;
                t.Start();
            }
        }
        #endregion
    }
}
