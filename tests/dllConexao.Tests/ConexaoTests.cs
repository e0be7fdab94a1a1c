/*
 * Integration tests run each public job of Conexao against a live MySQL and a live SQL Server
 * database, once per provider. Every test opens its connection through Abrir, which builds it from
 * the shared BancoFixture and makes it Ambiente's current connection. The helpers then rebuild
 * tables and a stored procedure so each test starts from empty data. Most calls are checked by the
 * string ExecutarQuery returns: "" on success and text on failure. The overloads taking a ref
 * DataSet, DataTable, DataRow or IDataReader are checked by what they fill in, and most of the
 * ones tested here throw on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using dllConexao;
using Xunit;

namespace dllConexao.Tests
{
    /// <summary>
    /// Each job through Conexao as a caller uses it, once per provider. One class, so the tests run
    /// one at a time and share Ambiente's single instance.
    /// </summary>
    public class ConexaoTests : IClassFixture<BancoFixture>
    {
        #region Propriedades

        /// <summary>
        /// xUnit creates this fixture once for the class and passes the same instance to every
        /// test, so it supplies connection details and holds no per-test state.
        /// </summary>
        private BancoFixture _Banco;
        #endregion

        #region Auxiliares

        public ConexaoTests(BancoFixture pBanco)
        {
            this._Banco = pBanco;
        }

        /// <summary>
        /// The Conexao constructor already connects, as the first test shows. Registering the
        /// result on Ambiente's singleton matters because the reconnect path in ExecutarQuery goes
        /// through Ambiente.
        /// </summary>
        private Conexao Abrir(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = new Conexao(this._Banco.CriarInfo(pTipoBD));
            Ambiente.ObterInstancia().Con = con;
            return con;
        }

        private void Recriar(Conexao pCon, string pTabela, string pColunas)
        {
            // Dropping and recreating empties the table and restarts AUTO_INCREMENT at 1. The id
            // assertions further down, such as 1, 2, 3, depend on that.
            Assert.Equal("", pCon.ExecutarQuery("DROP TABLE IF EXISTS " + pTabela));
            Assert.Equal("", pCon.ExecutarQuery("CREATE TABLE " + pTabela + " (" + pColunas + ")"));
        }

        private long Contar(Conexao pCon, string pTabela)
        {
            DataRow linha = null;
            // The ref DataRow overload fills in the first result row, so linha[0] is the COUNT(*)
            // value. Convert.ToInt64 takes whatever integer type the driver returns.
            pCon.ExecutarQuery("SELECT COUNT(*) FROM " + pTabela, ref linha);
            return Convert.ToInt64(linha[0]);
        }

        private void CriarProduto(Conexao pCon)
        {
            // The table is rebuilt before the procedure, so ids restart at 1. The procedure
            // returns each new id through OUT pId using LAST_INSERT_ID.
            this.Recriar(pCon, "t_produto", "id INT AUTO_INCREMENT PRIMARY KEY, nome VARCHAR(50), preco DECIMAL(10,2), estoque INT, ativo BOOLEAN");
            Assert.Equal("", pCon.ExecutarQuery("DROP PROCEDURE IF EXISTS p_inserir_produto"));
            Assert.Equal("", pCon.ExecutarQuery(
                "CREATE PROCEDURE p_inserir_produto(IN pNome VARCHAR(50), IN pPreco DECIMAL(10,2), IN pEstoque INT, IN pAtivo BOOLEAN, OUT pId INT) " +
                "BEGIN INSERT INTO t_produto (nome, preco, estoque, ativo) VALUES (pNome, pPreco, pEstoque, pAtivo); SET pId = LAST_INSERT_ID(); END"));
        }

        private long InserirProduto(Conexao pCon, string pNome, decimal pPreco, long pEstoque, bool pAtivo)
        {
            // The procedure name is passed as the command text. The parameter names match the
            // procedure's parameters with an @ prefix.
            IDbCommand cmd = pCon.CriarObjetoCommand("p_inserir_produto");
            cmd.Parameters.Add(pCon.CriarObjetoParametro("@pNome", pNome));
            cmd.Parameters.Add(pCon.CriarObjetoParametro("@pPreco", pPreco));
            cmd.Parameters.Add(pCon.CriarObjetoParametro("@pEstoque", pEstoque));
            cmd.Parameters.Add(pCon.CriarObjetoParametro("@pAtivo", pAtivo));
            // The output parameter starts at 0L. After the command runs, the driver writes the new
            // id into id.Value, which is read once ExecutarQuery returns.
            IDataParameter id = pCon.CriarObjetoParametro("@pId", 0L, ParameterDirection.Output);
            cmd.Parameters.Add(id);
            pCon.ExecutarQuery(cmd);
            return Convert.ToInt64(id.Value);
        }
        #endregion

        #region Testes

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void Conectar_AbreFechaERecusaSenhaErrada(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            Assert.True(con.Conectado());
            // After Dispose, Conectado reports false.
            con.Dispose();
            Assert.False(con.Conectado());

            InfoConexao info = this._Banco.CriarInfo(pTipoBD);
            info.Senha = "senha_errada";
            // A bad password makes the constructor throw rather than return an error string.
            Assert.ThrowsAny<Exception>(() => new Conexao(info));
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void ExecutarQuery_ComOsTresTimeoutsGrava(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.Recriar(con, "t_execucao", "id INT AUTO_INCREMENT PRIMARY KEY");

            Assert.Equal("", con.ExecutarQuery("INSERT INTO t_execucao () VALUES ()"));
            Assert.Equal("", con.ExecutarQuery_AtivaBase("INSERT INTO t_execucao () VALUES ()"));
            Assert.Equal("", con.ExecutarQuery_AtivaBD("INSERT INTO t_execucao () VALUES ()"));
            // Each of the three variants inserts one row into the same table, so the count is 3.
            Assert.Equal(3, this.Contar(con, "t_execucao"));

            // The quick check keeps its 5 seconds when it is retried.
            Assert.NotEqual("", con.ExecutarQuery_AtivaBD("SELECT SLEEP(6)"));
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void ExecutarQuery_LeDataSetDataTableDataRowEReader(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.Recriar(con, "t_leitura", "id INT AUTO_INCREMENT PRIMARY KEY, nome VARCHAR(20)");
            // Both rows take default values, so ids are 1 and 2 and nome is NULL.
            Assert.Equal("", con.ExecutarQuery("INSERT INTO t_leitura () VALUES (), ()"));

            DataSet ds = new DataSet();
            con.ExecutarQuery("SELECT id, nome FROM t_leitura ORDER BY id", ref ds);
            Assert.Equal(2, ds.Tables[0].Rows.Count);

            // This overload is handed null and must create the DataTable itself.
            DataTable dt = null;
            con.ExecutarQuery("SELECT id, nome FROM t_leitura ORDER BY id DESC", ref dt);
            Assert.Equal(new[] { 2, 1 }, dt.Rows.Cast<DataRow>().Select(l => (int)l["id"]));
            // A NULL column comes back as DBNull.Value, not as null.
            Assert.Equal(DBNull.Value, dt.Rows[0]["nome"]);

            DataRow linha = null;
            con.ExecutarQuery("SELECT id FROM t_leitura ORDER BY id", ref linha);
            Assert.Equal(1, linha["id"]);
            // When the query yields no row, the ref DataRow is left as it was. It is not set to
            // null, so the caller's earlier row survives.
            DataRow semLinha = linha;
            con.ExecutarQuery("SELECT id FROM t_leitura WHERE id IS NULL", ref semLinha);
            Assert.Same(linha, semLinha);

            // Unlike the string-returning overload, the DataTable and DataRow overloads throw on a
            // failing query.
            Assert.ThrowsAny<Exception>(() => con.ExecutarQuery("SELECT id FROM t_inexistente", ref dt));
            Assert.ThrowsAny<Exception>(() => con.ExecutarQuery("SELECT id FROM t_inexistente", ref linha));

            IDataReader dr = null;
            con.ExecutarQuery("SELECT id FROM t_leitura ORDER BY id", ref dr);
            List<int> ids = new List<int>();
            while (dr.Read())
                ids.Add(dr.GetInt32(0));
            // The reader stays open until the caller closes it.
            dr.Close();
            Assert.Equal(new[] { 1, 2 }, ids);
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void StoredProcedure_GravaParametrosEDevolveSaida(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.CriarProduto(con);

            long id1 = this.InserirProduto(con, "caneta", 2.50m, 10, true);
            long id2 = this.InserirProduto(con, "caderno", 17.90m, 3, false);
            // A null name reaches the table as NULL; the last row is checked below.
            long id3 = this.InserirProduto(con, null, 1m, 1, true);
            Assert.Equal(new long[] { 1, 2, 3 }, new[] { id1, id2, id3 });

            DataTable dt = null;
            con.ExecutarQuery("SELECT nome, preco, estoque, ativo FROM t_produto ORDER BY id", ref dt);
            // ItemArray must come back as string, decimal, int and bool. A change in how the
            // provider maps column types breaks these comparisons.
            Assert.Equal(new object[] { "caneta", 2.50m, 10, true }, dt.Rows[0].ItemArray);
            Assert.Equal(new object[] { "caderno", 17.90m, 3, false }, dt.Rows[1].ItemArray);
            Assert.Equal(DBNull.Value, dt.Rows[2]["nome"]);
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void ComandoPreparado_FiltraPorParametros(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.Recriar(con, "t_preparado", "id INT AUTO_INCREMENT PRIMARY KEY, valor DECIMAL(10,2)");
            foreach (decimal valor in new[] { 1.5m, 2.5m, 3.5m })
            {
                // Here the command is created without text; CommandText is set afterwards and the
                // value is bound to the @valor placeholder.
                IDbCommand insercao = con.CriarObjetoCommand();
                insercao.CommandText = "INSERT INTO t_preparado (valor) VALUES (@valor)";
                insercao.Parameters.Add(con.CriarObjetoParametro("@valor", valor));
                con.ExecutarQuery(insercao);
            }

            IDbCommand cmd = con.CriarObjetoCommand();
            cmd.CommandText = "SELECT valor FROM t_preparado WHERE valor > @minimo ORDER BY id";
            // With a minimum of 2, only 2.5 and 3.5 of the three inserted values pass the filter.
            cmd.Parameters.Add(con.CriarObjetoParametro("@minimo", 2m));
            DataSet ds = new DataSet();
            con.ExecutarQuery(cmd, ref ds);
            Assert.Equal(new[] { 2.5m, 3.5m }, ds.Tables[0].Rows.Cast<DataRow>().Select(l => (decimal)l[0]));

            // This variant is expected to run a parameterised query the same way as
            // CriarObjetoCommand. Excluding id 2 leaves 1.5 and 3.5.
            IDbCommand cmdBase = con.CriarObjetoCommand_AtivaBase();
            cmdBase.CommandText = "SELECT valor FROM t_preparado WHERE id <> @id ORDER BY id";
            cmdBase.Parameters.Add(con.CriarObjetoParametro("@id", 2L));
            DataTable dt = null;
            con.ExecutarQuery(cmdBase, ref dt);
            Assert.Equal(new[] { 1.5m, 3.5m }, dt.Rows.Cast<DataRow>().Select(l => (decimal)l[0]));
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void Transacao_ConfirmaMantemECancelaDesfaz(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.CriarProduto(con);

            con.IniciarTransacao();
            this.InserirProduto(con, "lapis", 1m, 5, true);
            this.InserirProduto(con, "borracha", 0.75m, 8, true);
            con.ConfirmarTransacao();
            // Both inserts go through commands built inside the transaction, and confirming keeps
            // them, so 2 rows.
            Assert.Equal(2, this.Contar(con, "t_produto"));

            con.IniciarTransacao();
            this.InserirProduto(con, "regua", 3m, 2, true);
            this.InserirProduto(con, "cola", 4m, 1, false);
            con.CancelarTransacao();
            // The count stays at 2 only if the commands from InserirProduto take part in the open
            // transaction, so cancelling undoes both inserts.
            Assert.Equal(2, this.Contar(con, "t_produto"));
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void ExecutarQuery_ReconectaERepeteQuandoASessaoCai(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            this.Recriar(con, "t_retentativa", "id INT AUTO_INCREMENT PRIMARY KEY");

            // The server ends the session; the next statement fails with "Connection must be valid
            // and open.", reconnects through Ambiente and runs again.
            Assert.Equal("Erro", con.ExecutarQuery("KILL CONNECTION_ID()"));
            // The retried insert succeeds and returns "", and exactly one row exists afterwards.
            Assert.Equal("", con.ExecutarQuery("INSERT INTO t_retentativa () VALUES ()"));
            Assert.Equal(1, this.Contar(con, "t_retentativa"));

            // A second failure after the reconnect returns the driver's message, not "Erro".
            con.ExecutarQuery("KILL CONNECTION_ID()");
            // The table does not exist, so the retry after reconnecting also fails. The returned
            // text is the driver's message naming the table.
            string erro = con.ExecutarQuery("INSERT INTO t_inexistente () VALUES ()");
            Assert.Contains("t_inexistente", erro);
            Assert.NotEqual("Erro", erro);
        }

        [Theory]
        [InlineData(Enu_BancoDeDados.BD_MySQL)]
        [InlineData(Enu_BancoDeDados.BD_SQLServer)]
        public void ExecutarQuery_ErroVaiParaOLogQuandoOArquivoExiste(Enu_BancoDeDados pTipoBD)
        {
            Conexao con = this.Abrir(pTipoBD);
            Ambiente ambiente = Ambiente.ObterInstancia();
            // The expected log file name carries the Cliente value, 42. The user and terminal set
            // here are checked in the logged entry.
            ambiente.Cliente = 42;
            ambiente.LoginUsuario = "usuario_teste";
            ambiente.Terminal = "terminal_teste";
            string arquivo = @"C:\Torvelia\log_42.txt";
            // Removing any leftover log makes the next check start with no log file.
            File.Delete(arquivo);

            Assert.Equal("Erro", con.ExecutarQuery("SELECT * FROM t_inexistente"));
            // With no log file, the error is still reported as "Erro", but no file is created.
            Assert.False(File.Exists(arquivo));

            // The existing content has no trailing line break, so the lines read back show exactly
            // how the entry is appended.
            File.WriteAllText(arquivo, "entrada anterior");
            Assert.Equal("Erro", con.ExecutarQuery("SELECT * FROM t_inexistente"));
            string[] linhas = File.ReadAllLines(arquivo);
            File.Delete(arquivo);

            // The old content stays first, followed by an empty line, so the appended entry is
            // preceded by a blank line.
            Assert.Equal(new[] { "entrada anterior", "" }, linhas.Take(2));
            Assert.Equal(3, linhas.Length);
            // Fields are separated by " | ": user, terminal, a third field not checked here, the
            // driver message, then the SQL text.
            string[] partes = linhas[2].Split(" | ");
            Assert.Equal("usuario_teste", partes[0]);
            Assert.Equal("terminal_teste", partes[1]);
            Assert.Contains("t_inexistente", partes[3]);
            Assert.Equal("SELECT * FROM t_inexistente", partes[4]);
        }
        #endregion
    }
}
