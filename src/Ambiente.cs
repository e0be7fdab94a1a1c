using System;

namespace dllConexao
{
    /// <summary>
    /// The library's environment, one per process. The caller sets Con to the Conexao that the
    /// retry paths reconnect, and Cliente, LoginUsuario and Terminal for the error log.
    /// </summary>
    public class Ambiente
    {
        #region Propriedades

        private static readonly Ambiente _Instancia = new Ambiente();

        public Conexao Con { get; set; }
        public int Cliente { get; set; }
        public String LoginUsuario { get; set; }
        public String Terminal { get; set; }
        #endregion

        #region Métodos

        private Ambiente()
        {
        }

        public static Ambiente ObterInstancia()
        {
            return _Instancia;
        }
        #endregion
    }
}
