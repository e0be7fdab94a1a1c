using System;

namespace dllConexao
{
    /// <summary>
    /// What Conexao needs to open its connection: the provider, the server, the database and the
    /// login. Port is read by the MySQL provider only; SQL Server takes it inside Servidor.
    /// </summary>
    public class InfoConexao
    {
        #region Propriedades

        public Enu_BancoDeDados TipoBD { get; set; }
        public String Servidor { get; set; }
        public String BD { get; set; }
        public String Usuario { get; set; }
        public String Senha { get; set; }
        public int Port { get; set; }
        #endregion
    }
}
