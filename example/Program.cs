/*
 * Reads six command-line arguments into an InfoConexao and opens a Conexao, returning 1 if the
 * constructor throws and 2 if arguments are missing. It then places that connection and the login
 * in the process-wide Ambiente before any query runs. Next it recreates the exemplo_cliente table,
 * inserts two rows through parameterised commands and reads them back into a DataTable for
 * printing. Last, it prints what ExecutarQuery returns for a statement on a missing table.
 */
using System;
using System.Data;
using dllConexao;

namespace Exemplo
{
    /// <summary>
    /// What a caller of dllConexao does: connect, create a table, insert through a parameterised
    /// command, read back and show what a failing statement returns.
    /// Arguments: provedor (BD_MySQL or BD_SQLServer) servidor porta base usuario senha.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than six arguments prints the usage and returns 2; arguments after the sixth
            // are ignored.
            if (args.Length < 6)
            {
                Console.WriteLine("uso: Exemplo <BD_MySQL|BD_SQLServer> <servidor> <porta> <base> <usuario> <senha>");
                return 2;
            }

            InfoConexao info = new InfoConexao();
            // These parses sit outside the try, so an unknown provider name (Enum.Parse) or a
            // non-numeric port (int.Parse) throws out of Main instead of returning 1.
            info.TipoBD = (Enu_BancoDeDados)Enum.Parse(typeof(Enu_BancoDeDados), args[0]);
            info.Servidor = args[1];
            info.Port = int.Parse(args[2]);
            info.BD = args[3];
            info.Usuario = args[4];
            info.Senha = args[5];

            Conexao con;
            try
            {
                con = new Conexao(info);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sem conexão com " + info.Servidor + ": " + ex.Message);
                return 1;
            }
            Ambiente ambiente = Ambiente.ObterInstancia();
            ambiente.Con = con;
            ambiente.Cliente = 1;
            ambiente.LoginUsuario = info.Usuario;
            ambiente.Terminal = Environment.MachineName;

            con.ExecutarQuery("DROP TABLE IF EXISTS exemplo_cliente");
            con.ExecutarQuery("CREATE TABLE exemplo_cliente (id INT AUTO_INCREMENT PRIMARY KEY, nome VARCHAR(50), saldo DECIMAL(10,2))");
            string[] nomes = { "Ana Souza", "Bruno Lima" };
            decimal[] saldos = { 150.75m, 89.90m };
            for (int i = 0; i < nomes.Length; i++)
            {
                // A new command is made for each row, so each insert has only that row's two
                // parameters.
                IDbCommand cmd = con.CriarObjetoCommand();
                cmd.CommandText = "INSERT INTO exemplo_cliente (nome, saldo) VALUES (@nome, @saldo)";
                cmd.Parameters.Add(con.CriarObjetoParametro("@nome", nomes[i]));
                cmd.Parameters.Add(con.CriarObjetoParametro("@saldo", saldos[i]));
                con.ExecutarQuery(cmd);
            }

            DataTable dt = null;
            // dt starts as null and is read below as the table filled through ref.
            con.ExecutarQuery("SELECT id, nome, saldo FROM exemplo_cliente ORDER BY id", ref dt);
            foreach (DataRow linha in dt.Rows)
                Console.WriteLine(linha["id"] + " | " + linha["nome"] + " | " + linha["saldo"]);

            Console.WriteLine("Comando com erro devolve: " + con.ExecutarQuery("SELECT * FROM tabela_inexistente"));
            con.Dispose();
            return 0;
        }
    }
}
