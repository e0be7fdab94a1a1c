/*
 * Builds test connection settings from DLLCONEXAO_ environment variables with defaults, and starts
 * the TDS listener in the constructor. CriarInfo depends on the port recorded there for SQL Server
 * settings.
 */
using System;
using dllConexao;
using SqlServerStandIn;

namespace dllConexao.Tests
{
    /// <summary>
    /// Connection settings from DLLCONEXAO_* variables, with the defaults of scripts/mariadb.sh, and
    /// the SQL Server stand-in started in-process on a free loopback port over that MariaDB.
    /// </summary>
    public class BancoFixture
    {
        #region Propriedades

        private int _PortaStandIn;
        #endregion

        #region Métodos

        public BancoFixture()
        {
            ServidorTds servidor = new ServidorTds(Configuracao("SERVIDOR", "127.0.0.1"), int.Parse(Configuracao("PORTA", "3306")));
            // Port 0 lets the listener pick a free port, and Iniciar returns the one actually
            // bound.
            this._PortaStandIn = servidor.Iniciar(0);
        }

        public InfoConexao CriarInfo(Enu_BancoDeDados pTipoBD)
        {
            InfoConexao info = new InfoConexao();
            info.TipoBD = pTipoBD;
            info.Servidor = pTipoBD == Enu_BancoDeDados.BD_SQLServer ? "127.0.0.1," + this._PortaStandIn : Configuracao("SERVIDOR", "127.0.0.1");
            info.Port = int.Parse(Configuracao("PORTA", "3306"));
            info.BD = Configuracao("BD", "dllconexao");
            info.Usuario = Configuracao("USUARIO", "dllconexao");
            info.Senha = Configuracao("SENHA", "dllconexao");
            return info;
        }

        private static string Configuracao(string pNome, string pPadrao)
        {
            // Only an unset variable falls back to the default; a set but empty one is returned as
            // is.
            return Environment.GetEnvironmentVariable("DLLCONEXAO_" + pNome) ?? pPadrao;
        }
        #endregion
    }
}
