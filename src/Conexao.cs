/*
 * Wraps one ADO.NET connection to either SQL Server or MySQL, chosen by InfoConexao.TipoBD, and
 * hands out matching commands, typed parameters and data adapters so callers can work through the
 * IDbConnection interfaces. The constructor opens the connection at once, and every command
 * factory binds to the current _Db. Only the stored-procedure factory also attaches the
 * transaction started by IniciarTransacao. The ExecutarQuery overloads that return a string, a
 * DataTable or a DataRow compare a failure's message against a fixed list; on a match they
 * reconnect Ambiente.ObterInstancia().Con and try once more, otherwise they append the error and
 * SQL to a per-client log file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace dllConexao
{
    /// <summary>
    /// Every factory method tests only for BD_SQLServer, so any other value, including BD_MySQL,
    /// takes the MySQL branch.
    /// </summary>
    public enum Enu_BancoDeDados
    {
        BD_SQLServer,
        BD_MySQL
    }

    /// <summary>
    /// Each instance owns its own _Db and _Trans. The retry paths in the ExecutarQuery overloads
    /// reconnect Ambiente.ObterInstancia().Con rather than calling Desconectar and Conectar on this
    /// directly.
    /// </summary>
    public class Conexao
    {
        #region Propriedades

        /// <summary>
        /// Null until Conectar runs. Conectar swaps in a new connection object whenever the current
        /// one is not open, so references taken from an earlier _Db, such as a command's
        /// Connection, keep pointing at the old object.
        /// </summary>
        private IDbConnection _Db;
        /// <summary>
        /// Null until IniciarTransacao. CriarObjetoCommand(string) attaches it whenever it is
        /// non-null, and ConfirmarTransacao and CancelarTransacao leave the field set.
        /// </summary>
        private IDbTransaction _Trans;
        /// <summary>
        /// Conectar reads it for the connection string, and every factory reads it for TipoBD, so
        /// both sides follow the same provider choice.
        /// </summary>
        private InfoConexao _InfoConexao;
        #endregion

        #region Métodos
        #region Transação

        /// <summary>
        /// BeginTransaction needs an open connection, so call this after construction and before
        /// building the stored-procedure commands that should join it. Commands from the other
        /// factories get no Transaction from this class.
        /// </summary>
        public void IniciarTransacao()
        {
            this._Trans = this._Db.BeginTransaction();
        }

        public void ConfirmarTransacao()
        {
            // Throws NullReferenceException if IniciarTransacao was never called, because _Trans
            // is still null.
            this._Trans.Commit();
        }

        public void CancelarTransacao()
        {
            // Has the same precondition as ConfirmarTransacao. The rollback covers the statements
            // run through commands that carry _Trans.
            this._Trans.Rollback();
        }
        #endregion
        #region Conexão

        /// <summary>
        /// Connects immediately. If the connection fails, the provider's exception reaches the
        /// caller.
        /// </summary>
        public Conexao(InfoConexao pInfoConexao)
        {
            // Stored before Conectar runs, because Conectar reads it for the provider and
            // credentials.
            this._InfoConexao = pInfoConexao;
            this.Conectar();
        }

        public Boolean Conectado()
        {
            // A null _Db makes the State access throw, and the catch turns that into false. This
            // is how Conectar knows to build the first connection.
            try
            {
                return _Db.State == ConnectionState.Open;
            }
            catch (Exception)
            {
                return false;
            }
        }

        void Desconectar()
        {
            // The guard keeps Close from running on a connection that was never created. _Db
            // itself is kept and only closed.
            if (!this.Conectado()) return;
            this._Db.Close();
        }

        /// <summary>
        /// Only closes the connection. _Trans is neither committed nor rolled back here.
        /// </summary>
        public void Dispose()
        {
            this.Desconectar();
        }

        private void Conectar()
        {
            // Returns early when already open, so a second call keeps the same connection. When
            // the old connection is closed or missing, a new connection object replaces _Db.
            if (this.Conectado()) return;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
            {
                this._Db = new SqlConnection();
                // Uses a SQL Server login with user and password, since Integrated Security is
                // off. MultipleActiveResultSets is on, so several commands or readers can be
                // active on the one connection. Persist Security Info=False keeps the password out
                // of the ConnectionString once the connection is open.
                this._Db.ConnectionString =
                    "MultipleActiveResultSets=True;" +
                    "Persist Security Info=False;" +
                    "Integrated Security=False;" +
                    "Data Source=" + this._InfoConexao.Servidor + ";" +
                    "Initial Catalog=" + this._InfoConexao.BD + ";" +
                    "User ID=" + this._InfoConexao.Usuario + ";" +
                    "Password=" + this._InfoConexao.Senha;
            }
            else
            {
                this._Db = new MySqlConnection();
                // Includes Port, which the SQL Server string omits. Pooling=false makes each Open
                // create a fresh physical connection and each Close end it, instead of returning
                // it to a pool.
                this._Db.ConnectionString =
                    "Database=" + this._InfoConexao.BD + ";" +
                    "Server=" + this._InfoConexao.Servidor + ";" +
                    "User ID=" + this._InfoConexao.Usuario + ";" +
                    "Port=" + this._InfoConexao.Port + ";" +
                    "Pwd=" + this._InfoConexao.Senha + ";" +
                    "Pooling=false;";
            }

            // Opening here means that, after construction, the factories bind commands to an
            // already open connection.
            this._Db.Open();
        }

        #endregion

        #region Command
        /// <summary>
        /// Builds a text command for this provider with no Transaction set, and leaves CommandText
        /// to the caller.
        /// </summary>
        public IDbCommand CriarObjetoCommand()
        {
            IDbCommand cmd;
            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                cmd = new SqlCommand();
            else
                cmd = new MySqlCommand();

            try
            {
                // CommandTimeout is in seconds, so 12000 s is 200 minutes, against the 1200 s (20
                // minutes) of the AtivaBase variant.
                cmd.CommandTimeout = 12000;
                cmd.Connection = this._Db;
                return cmd;
            }
            catch (Exception)
            {
                // The command is returned even if setting the timeout or connection threw, so it
                // may come back without a connection.
                return cmd;
            }
        }
        /// <summary>
        /// Same as CriarObjetoCommand() except for the timeout. ExecutarQuery_AtivaBase builds both
        /// of its attempts from this.
        /// </summary>
        public IDbCommand CriarObjetoCommand_AtivaBase()
        {
            IDbCommand cmd;
            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                cmd = new SqlCommand();
            else
                cmd = new MySqlCommand();

            try
            {
                cmd.CommandTimeout = 1200;
                cmd.Connection = this._Db;
                return cmd;
            }
            catch (Exception)
            {
                return cmd;
            }
        }

        /// <summary>
        /// Builds a stored-procedure command with pNomeStored as CommandText. The caller adds
        /// parameters from CriarObjetoParametro and can run it through an ExecutarQuery overload
        /// that takes an IDbCommand.
        /// </summary>
        public IDbCommand CriarObjetoCommand(string pNomeStored)
        {
            IDbCommand cmd;
            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                cmd = new SqlCommand();
            else
                cmd = new MySqlCommand();

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = pNomeStored;
            cmd.CommandTimeout = 12000;
            cmd.Connection = this._Db;

            // This is the only factory that joins the current transaction. Because it checks for
            // null, a command built before IniciarTransacao carries no transaction.
            if (this._Trans != null)
                cmd.Transaction = this._Trans;

            return cmd;
        }
        #endregion

        #region Parameter
        /// <summary>
        /// A null pValor is sent as SQL NULL (DBNull.Value).
        /// </summary>
        public IDataParameter CriarObjetoParametro(string pNome, string pValor)
        {
            IDataParameter Param;

            // The name is passed unchanged, so any prefix that the provider's SQL expects must
            // already be part of pNome.
            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.VarChar);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.VarChar);

            Param.Value = (object)pValor ?? DBNull.Value;

            return Param;
        }

        public IDataParameter CriarObjetoParametro(string pNome, decimal pValor)
        {
            IDataParameter Param;

            // No precision or scale is set on the parameter.
            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.Decimal);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.Decimal);

            Param.Value = pValor;

            return Param;
        }

        /// <summary>
        /// The long value is bound as a 64-bit BigInt.
        /// </summary>
        public IDataParameter CriarObjetoParametro(string pNome, long pValor)
        {
            IDataParameter Param;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.BigInt);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.Int64);

            // Any long fits BigInt and Int64 exactly, so no range check is needed.
            Param.Value = pValor;

            return Param;
        }

        /// <summary>
        /// With ParameterDirection.Output or InputOutput, the value the stored procedure hands back
        /// can be read from Param.Value after execution. For InputOutput, pValor is the value sent
        /// in.
        /// </summary>
        public IDataParameter CriarObjetoParametro(string pNome, long pValor, ParameterDirection pDirecao)
        {
            IDataParameter Param;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.BigInt);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.Int64);

            Param.Value = pValor;
            Param.Direction = pDirecao;

            return Param;
        }

        /// <summary>
        /// String counterpart of the directional long overload. A null pValor still becomes
        /// DBNull.Value.
        /// </summary>
        public IDataParameter CriarObjetoParametro(string pNome, string pValor, ParameterDirection pDirecao)
        {
            IDataParameter Param;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.VarChar);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.VarChar);

            Param.Value = (object)pValor ?? DBNull.Value;
            Param.Direction = pDirecao;

            return Param;
        }

        /// <summary>
        /// Maps bool to Bit on both providers. There is no null form, since a bool cannot be null.
        /// </summary>
        public IDataParameter CriarObjetoParametro(string pNome, bool pValor)
        {
            IDataParameter Param;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                Param = new SqlParameter(pNome, SqlDbType.Bit);
            else
                Param = new MySqlParameter(pNome, MySqlDbType.Bit);

            Param.Value = pValor;

            return Param;
        }

        #endregion

        #region DataAdapter

        /// <summary>
        /// The adapter starts with no SelectCommand, and the ExecutarQuery overloads set one before
        /// calling Fill.
        /// </summary>
        public IDbDataAdapter CriarObjetoDataAdapter()
        {
            IDbDataAdapter ada;

            if (this._InfoConexao.TipoBD == Enu_BancoDeDados.BD_SQLServer)
                ada = new SqlDataAdapter();
            else
                ada = new MySqlDataAdapter();

            return ada;
        }

        #endregion

        #region ExecutarQuery

        /// <summary>
        /// Runs a non-query statement and reports the outcome as a string instead of throwing. It
        /// returns "" on success, the retry's exception message if the single retry also fails, or
        /// "Erro" after logging an error that is not in the retry list. Example: "Too many
        /// connections" triggers a reconnect and a retry, which returns "" if it then succeeds. A
        /// syntax error's message matches nothing, so it is logged and "Erro" comes back.
        /// </summary>
        public string ExecutarQuery(string pSQL)
        {
            IDbCommand cmd = this.CriarObjetoCommand();
            cmd.CommandText = pSQL;

            try
            {
                cmd.ExecuteNonQuery();
                return "";
            }
            catch (Exception re)
            {
                // Retry is chosen by comparing exception message text exactly, so both the English
                // and Portuguese wordings are listed. A driver or runtime language that phrases a
                // message differently falls through to the log branch instead of retrying.
                if (re.Message == "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding." ||
                       re.Message == "Unable to connect to any of the specified MySQL hosts." ||
                       re.Message == "Referência de objeto não definida para uma instância de um objeto." ||
                       re.Message == "Possível condição de concorrência de E/S detectada durante cópia da memória. O pacote de E/S não é thread-safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread-safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                       re.Message == "Deadlock found when trying to get lock; try restarting transaction"||
                    re.Message == "There is already an open DataReader associated with this Connection which must be closed first." ||
                    re.Message == "Unable to write data to the transport connection: An established connection was aborted by the software in your host machine." ||
                    re.Message == "Connection must be valid and open." || 
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction" || 
                    re.Message == "The connection is not open." ||
                    re.Message == "Não é possível encontrar a tabela 0." || 
                    re.Message == "Too many connections" || 
                    re.Message == "Lock wait timeout exceeded; try restarting transaction" || 
                    re.Message == "Object reference not set to an instance of an object." || 
                    re.Message == "Reading from the stream has failed."||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Uma conexão estabelecida foi anulada pelo software no computador host." ||
                    re.Message == "Cannot find table 0." || re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Possível condição de concorrência de E / S detectada durante cópia da memória.O pacote de E/ S não é thread - safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread - safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Fatal error encountered during command execution." || re.Message == "Reading from the stream has failed." || re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" || re.Message == "Não é possível encontrar a tabela 0.")
                {
                    // Desconectar closes the Con from Ambiente.ObterInstancia(), and Conectar
                    // replaces its _Db with a new open connection. These calls sit outside the
                    // inner try, so if reconnecting throws, the exception leaves ExecutarQuery
                    // instead of becoming a returned string.
                    Ambiente.ObterInstancia().Con.Desconectar();
                    Ambiente.ObterInstancia().Con.Conectar();

                    try
                    {
                        // A fresh command is built because cmd still holds the connection object
                        // from before the reconnect. Only this one retry is made.
                        IDbCommand cmdnovo = this.CriarObjetoCommand();
                        cmdnovo.CommandText = pSQL;
                        cmdnovo.ExecuteNonQuery();
                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
                else
                {
                    // CriarArquivoLog swallows its own errors, so this branch returns "Erro"
                    // whether or not the log was written.
                    try
                    {
                        CriarArquivoLog(re.Message, pSQL);
                        return "Erro";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
        }

        ///AtivaBase
        public string ExecutarQuery_AtivaBase(string pSQL)
        {
            // Same flow and return values as ExecutarQuery(string), but both attempts use the
            // 1200-second command from CriarObjetoCommand_AtivaBase.
            IDbCommand cmd = this.CriarObjetoCommand_AtivaBase();
            cmd.CommandText = pSQL;

            try
            {
                cmd.ExecuteNonQuery();
                return "";
            }
            catch (Exception re)
            {
                if (re.Message == "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding." ||
                       re.Message == "Unable to connect to any of the specified MySQL hosts." ||
                       re.Message == "Referência de objeto não definida para uma instância de um objeto." ||
                       re.Message == "Possível condição de concorrência de E/S detectada durante cópia da memória. O pacote de E/S não é thread-safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread-safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                       re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "There is already an open DataReader associated with this Connection which must be closed first." ||
                    re.Message == "Unable to write data to the transport connection: An established connection was aborted by the software in your host machine." ||
                    re.Message == "Connection must be valid and open." ||
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "The connection is not open." ||
                    re.Message == "Não é possível encontrar a tabela 0." ||
                    re.Message == "Too many connections" ||
                    re.Message == "Lock wait timeout exceeded; try restarting transaction" ||
                    re.Message == "Object reference not set to an instance of an object." ||
                    re.Message == "Reading from the stream has failed."||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Uma conexão estabelecida foi anulada pelo software no computador host." ||
                    re.Message == "Cannot find table 0." || 
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Possível condição de concorrência de E / S detectada durante cópia da memória.O pacote de E/ S não é thread - safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread - safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Fatal error encountered during command execution." || re.Message == "Reading from the stream has failed." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" || 
                    re.Message == "Não é possível encontrar a tabela 0.")
                {
                    // Same reconnect as in ExecutarQuery(string): a failing reconnect throws to
                    // the caller rather than returning a message.
                    Ambiente.ObterInstancia().Con.Desconectar();
                    Ambiente.ObterInstancia().Con.Conectar();

                    try
                    {
                        IDbCommand cmdnovo = this.CriarObjetoCommand_AtivaBase();
                        cmdnovo.CommandText = pSQL;
                        cmdnovo.ExecuteNonQuery();
                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
                else
                {
                    try
                    {
                        CriarArquivoLog(re.Message, pSQL);
                        return "Erro";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
        }

        //AtivaBD
        public string ExecutarQuery_AtivaBD(string pSQL)
        {
            // Same flow and return values as ExecutarQuery(string), with a short per-attempt cap
            // so that a stalled server yields a returned message quickly.
            IDbCommand cmd = this.CriarObjetoCommand();
            // A 5-second timeout, on the first attempt and on the retry below.
            cmd.CommandTimeout = 5;
            cmd.CommandText = pSQL;
            
            try
            {
                cmd.ExecuteNonQuery();
                return "";
            }
            catch (Exception re)
            {
                // Example: if the server stalls, the first attempt ends after 5 s with the timeout
                // message. That message is in this list, so one reconnect and a second 5 s attempt
                // follow, and that attempt's timeout message is returned.
                if (re.Message == "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding." ||
                       re.Message == "Unable to connect to any of the specified MySQL hosts." ||
                       re.Message == "Referência de objeto não definida para uma instância de um objeto." ||
                       re.Message == "Possível condição de concorrência de E/S detectada durante cópia da memória. O pacote de E/S não é thread-safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread-safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                       re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "There is already an open DataReader associated with this Connection which must be closed first." ||
                    re.Message == "Unable to write data to the transport connection: An established connection was aborted by the software in your host machine." ||
                    re.Message == "Connection must be valid and open." ||
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "The connection is not open." ||
                    re.Message == "Não é possível encontrar a tabela 0." ||
                    re.Message == "Too many connections" ||
                    re.Message == "Lock wait timeout exceeded; try restarting transaction" ||
                    re.Message == "Object reference not set to an instance of an object." ||
                    re.Message == "Reading from the stream has failed."||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Uma conexão estabelecida foi anulada pelo software no computador host." ||
                    re.Message == "Cannot find table 0." || 
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Possível condição de concorrência de E / S detectada durante cópia da memória.O pacote de E/ S não é thread - safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread - safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Fatal error encountered during command execution." || re.Message == "Reading from the stream has failed." || re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" || re.Message == "Não é possível encontrar a tabela 0.")
                {
                    Ambiente.ObterInstancia().Con.Desconectar();
                    Ambiente.ObterInstancia().Con.Conectar();

                    try
                    {
                        IDbCommand cmdnovo = this.CriarObjetoCommand();
                        // The timeout must be set again because the new command starts at the
                        // 12000 seconds set by CriarObjetoCommand.
                        cmdnovo.CommandTimeout = 5;
                        cmdnovo.CommandText = pSQL;
                        cmdnovo.ExecuteNonQuery();

                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
                else
                {
                    try
                    {
                        CriarArquivoLog(re.Message, pSQL);
                        return "Erro";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// The reader is returned open and is owned by the caller, who must close it. Failures
        /// throw, with no retry or logging. The MySQL connection string does not enable multiple
        /// active result sets, so there another command on this connection fails while the reader
        /// is open.
        /// </summary>
        public void ExecutarQuery(string pSQL, ref IDataReader pDR)
        {
            IDbCommand cmd = this.CriarObjetoCommand();
            cmd.CommandText = pSQL;
            pDR = cmd.ExecuteReader();
        }

        /// <summary>
        /// Fill adds the result tables to the caller's pDS, which must already exist. Exceptions go
        /// straight to the caller.
        /// </summary>
        public void ExecutarQuery(string pSQL, ref DataSet pDS)
        {
            IDbDataAdapter ada = this.CriarObjetoDataAdapter();
            IDbCommand cmd = this.CriarObjetoCommand();
            cmd.Connection = this._Db;
            cmd.CommandText = pSQL;
            ada.SelectCommand = cmd;

            ada.Fill(pDS);
        }

        /// <summary>
        /// Fills a private DataSet and hands back its first table. On a message from the retry list
        /// it reconnects and fills once more; otherwise it logs the error and rethrows it.
        /// </summary>
        public void ExecutarQuery(string pSQL, ref DataTable pDT)
        {
            DataSet ds = new DataSet();
            IDbDataAdapter ada = this.CriarObjetoDataAdapter();
            IDbCommand cmd = this.CriarObjetoCommand();
            cmd.Connection = this._Db;
            cmd.CommandText = pSQL;
            ada.SelectCommand = cmd;

            try
            {
                ada.Fill(ds);
            }

            catch (Exception re)
            {
                if (re.Message == "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding." ||
             re.Message == "Possível condição de concorrência de E/S detectada durante cópia da memória. O pacote de E/S não é thread-safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread-safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
             re.Message == "Referência de objeto não definida para uma instância de um objeto." ||
               re.Message == "Deadlock found when trying to get lock; try restarting transaction"||
                    re.Message == "Unable to write data to the transport connection: An established connection was aborted by the software in your host machine." ||
                    re.Message == "There is already an open DataReader associated with this Connection which must be closed first." ||
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "Reading from the stream has failed." ||
                    re.Message == "Unable to connect to any of the specified MySQL hosts." ||
                    re.Message == "Connection must be valid and open." ||
                    re.Message == "The connection is not open." ||
                    re.Message == "Não é possível encontrar a tabela 0." ||
                    re.Message == "Too many connections" ||
                    re.Message == "Object reference not set to an instance of an object." ||
                    re.Message == "Reading from the stream has failed." ||
                    re.Message == "Lock wait timeout exceeded; try restarting transaction" ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto." ||
                    re.Message == "Unable to write data to the transport connection: Foi forçado o cancelamento de uma conexão existente pelo host remoto." ||
                    re.Message == "Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Uma conexão estabelecida foi anulada pelo software no computador host." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                 re.Message == "Cannot find table 0." || re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Fatal error encountered during command execution." ||re.Message == "Possível condição de concorrência de E / S detectada durante cópia da memória.O pacote de E/ S não é thread - safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread - safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." || re.Message == "Reading from the stream has failed."|| re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" || re.Message == "Não é possível encontrar a tabela 0.")
                {
                    // Desconectar is wrapped so that a failed close does not stop the reconnect.
                    // Conectar and the second Fill are not wrapped, so their exceptions reach the
                    // caller.
                    try
                    {
                        Ambiente.ObterInstancia().Con.Desconectar();
                    }
                    catch { }

                    Ambiente.ObterInstancia().Con.Conectar();
                    // Reuses ada and its command, whose Connection is the object that was current
                    // when they were built.
                    ada.Fill(ds);
                }
                else
                {
                    try
                    {
                        CriarArquivoLog(re.Message, pSQL);
                    }
                    catch { }
                    // throw; rethrows the original exception with its stack trace after the log
                    // attempt, whereas ExecutarQuery(string) returns "Erro" at this point.
                    throw;
                }
            }

            try
            {
                // A statement without a result set leaves ds with no tables. Tables[0] then throws,
                // the error is logged, and pDT keeps whatever the caller passed in.
                pDT = ds.Tables[0];
            }
            catch (Exception ex)
            {
                try
                {
                    CriarArquivoLog(ex.Message, pSQL);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the first row of the first result table in pDR. The retry and rethrow rules
        /// match the DataTable overload, except that Desconectar is not wrapped here, so a failing
        /// close also reaches the caller.
        /// </summary>
        public void ExecutarQuery(string pSQL, ref DataRow pDR)
        {
            DataSet ds = new DataSet();
            IDbDataAdapter ada = this.CriarObjetoDataAdapter();
            IDbCommand cmd = this.CriarObjetoCommand();
            cmd.Connection = this._Db;
            cmd.CommandText = pSQL;
            // The 100-second limit replaces the 12000 from CriarObjetoCommand. It also applies to
            // the retry, because the same command is filled again.
            cmd.CommandTimeout = 100;
            ada.SelectCommand = cmd;

            try
            {
                ada.Fill(ds);
            }

            catch (Exception re)
            {
                if (re.Message == "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding." ||
                    re.Message == "Unable to connect to any of the specified MySQL hosts." ||
                    re.Message == "There is already an open DataReader associated with this Connection which must be closed first." ||
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction"||
                    re.Message == "Possível condição de concorrência de E/S detectada durante cópia da memória. O pacote de E/S não é thread-safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread-safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." ||
                    re.Message == "Referência de objeto não definida para uma instância de um objeto." ||
                    re.Message == "Unable to write data to the transport connection: An established connection was aborted by the software in your host machine." ||
                    re.Message == "Connection must be valid and open." ||
                    re.Message == "The connection is not open." ||
                    re.Message == "Object reference not set to an instance of an object." ||
                    re.Message == "Não é possível encontrar a tabela 0." ||
                    re.Message == "Too many connections" ||
                    re.Message == "Object reference not set to an instance of an object." ||
                    re.Message == "Reading from the stream has failed." ||
                    re.Message == "Não é possível gravar dados na conexão de transporte: Foi forçado o cancelamento de uma conexão existente pelo host remoto."||
                    re.Message == "Unable to write data to the transport connection: Foi forçado o cancelamento de uma conexão existente pelo host remoto." ||
                    re.Message == "Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host." || 
                    re.Message == "Não é possível gravar dados na conexão de transporte: Uma conexão estabelecida foi anulada pelo software no computador host." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" ||
                    re.Message == "Deadlock found when trying to get lock; try restarting transaction" ||
                    re.Message == "Cannot find table 0." ||
                    re.Message == "Fatal error encountered during command execution." || re.Message == "Possível condição de concorrência de E / S detectada durante cópia da memória.O pacote de E/ S não é thread - safe por padrão. Em aplicativos multithread, um fluxo deve ser acessado de uma forma thread - safe, como um wrapper thread-safe retornado pelos métodos sincronizados de TextReader ou TextWriter. Isso também se aplica a classes como StreamWriter e StreamReader." || re.Message == "Reading from the stream has failed." ||
                    re.Message == "Uma tentativa de conexão falhou porque o componente conectado não respondeu corretamente após um período de tempo ou a conexão estabelecida falhou porque o host conectado não respondeu" || re.Message == "Não é possível encontrar a tabela 0.")
                {
                    Ambiente.ObterInstancia().Con.Desconectar();
                    Ambiente.ObterInstancia().Con.Conectar();
                    ada.Fill(ds);
                }
                else
                {
                    try
                    {
                        CriarArquivoLog(re.Message, pSQL);
                    }
                    catch { }
                    throw;
                }
            }
            try
            {
                // With zero rows, pDR keeps the value the caller passed in. Example: a caller that
                // passes null and runs a SELECT matching nothing gets null back and can test for
                // it.
                if (ds.Tables[0].Rows.Count > 0)
                    pDR = ds.Tables[0].Rows[0];
            }
            catch (Exception ex)
            {
                // Reached when the statement produced no table. The error is logged and the method
                // returns normally.
                CriarArquivoLog(ex.Message, pSQL);
            }
        }

        /// <summary>
        /// Appends one record to a per-client text file in a fixed folder on drive C, named from
        /// Ambiente.ObterInstancia().Cliente; for example, Cliente 7 gives log_7.txt. Each record
        /// follows two newlines and reads login | terminal | local time | message | SQL. The method
        /// reads the whole file and writes it back, so each call costs time in proportion to the
        /// file size. If the file does not exist, ReadAllText throws and the catch drops the
        /// record, so nothing is logged until the file has been created.
        /// </summary>
        private void CriarArquivoLog(String pExcessao, String pSQL)
        {
            try
            {
                String conteudo = System.IO.File.ReadAllText(@"C:\Torvelia\log_" + Ambiente.ObterInstancia().Cliente.ToString() + ".txt");
                System.IO.File.WriteAllText(@"C:\Torvelia\log_" + Ambiente.ObterInstancia().Cliente.ToString() + ".txt", 
                    conteudo + System.Environment.NewLine + System.Environment.NewLine +
                    Ambiente.ObterInstancia().LoginUsuario + " | " + 
                    Ambiente.ObterInstancia().Terminal + " | " + 
                    System.DateTime.Now + " | " + 
                    pExcessao + " | " + 
                    pSQL
                    );
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs a prepared command, such as one from CriarObjetoCommand(string), on this
        /// connection. pCMD.Transaction is left as it is, and errors throw without retry or
        /// logging.
        /// </summary>
        public void ExecutarQuery(IDbCommand pCMD)
        {
            pCMD.Connection = this._Db;
            pCMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds pCMD to this connection and fills the caller's existing pDS, with no retry or
        /// logging.
        /// </summary>
        public void ExecutarQuery(IDbCommand pCMD, ref DataSet pDS)
        {
            IDbDataAdapter ada = this.CriarObjetoDataAdapter();
            pCMD.Connection = this._Db;
            ada.SelectCommand = pCMD;

            ada.Fill(pDS);
        }

        /// <summary>
        /// Works like the DataSet overload but returns only the first table. A command with no
        /// result set makes Tables[0] throw, and since this overload has no catch, the exception
        /// reaches the caller.
        /// </summary>
        public void ExecutarQuery(IDbCommand pCMD, ref DataTable pDT)
        {
            DataSet ds = new DataSet();
            IDbDataAdapter ada = this.CriarObjetoDataAdapter();
            pCMD.Connection = this._Db;
            ada.SelectCommand = pCMD;

            ada.Fill(ds);
            pDT = ds.Tables[0];
        }
        #endregion

        #endregion
    }
}
