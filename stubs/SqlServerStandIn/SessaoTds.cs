// Stand-in for SQL Server: no SQL Server can be had on these machines. One client connection,
// written from the MS-TDS specification for the requests that System.Data.SqlClient sends for
// Conexao's calls. It does no SQL work of its own: each request runs on the session's MariaDB
// connection and MariaDB's answer goes back as TDS tokens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    public class SessaoTds
    {
        #region Propriedades

        // Packet types (2.2.3.1.1) and data types (2.2.5.4) used here.
        private const byte PacoteLote = 0x01, PacoteRpc = 0x03, PacoteResposta = 0x04, PacoteAtencao = 0x06;
        private const byte PacoteTransacao = 0x0E, PacoteLogin = 0x10, PacotePreLogin = 0x12;
        private const byte TipoIntN = 0x26, TipoBitN = 0x68, TipoDecimalN = 0x6A, TipoNumericN = 0x6C;
        private const byte TipoVarChar = 0xA7, TipoNVarChar = 0xE7;
        private const ushort DoneMais = 0x0001, DoneErro = 0x0002, DoneContagem = 0x0010, DoneAtencao = 0x0020;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;

        // Latin1_General, code page 1252 (sort id 52).
        private static readonly byte[] _Colacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private TcpClient _Cliente;
        private NetworkStream _Fluxo;
        private MySqlConnection _Db;
        private string _ServidorMariaDB;
        private int _PortaMariaDB;
        private int _TamanhoPacote = 4096;
        private byte _IdPacote;
        private long _Transacao;
        private Encoding _Ansi = Encoding.GetEncoding(1252);

        private class TipoTds
        {
            public byte Codigo;
            public int Tamanho;
            public byte Precisao;
            public byte Escala;
        }

        private class ParametroRpc
        {
            public string Nome;
            public bool Saida;
            public TipoTds Tipo;
            public object Valor;
        }
        #endregion

        #region Métodos
        #region Sessão

        public SessaoTds(TcpClient pCliente, string pServidorMariaDB, int pPortaMariaDB)
        {
            this._Cliente = pCliente;
            this._Fluxo = pCliente.GetStream();
            this._ServidorMariaDB = pServidorMariaDB;
            this._PortaMariaDB = pPortaMariaDB;
        }

        public void Atender()
        {
            try
            {
                byte tipo, status;
                byte[] dados;
                bool continuar = true;
                while (continuar && this.LerMensagem(out tipo, out status, out dados))
                {
                    MemoryStream saida = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(saida);
                    BinaryReader r = new BinaryReader(new MemoryStream(dados));

                    try
                    {
                        // A pooled connection's reset (2.2.3.1.2) starts a new MariaDB session, unless
                        // it keeps the transaction; either way it is acknowledged.
                        if ((status & 0x08) != 0)
                        {
                            this._Db.Close();
                            this._Db.Open();
                        }
                        if ((status & 0x18) != 0)
                            this.EscreverEnvChange(w, 18, new byte[] { 0 }, new byte[] { 0 });

                        if (tipo == PacotePreLogin)
                            this.PreLogin(w);
                        else if (tipo == PacoteLogin)
                            continuar = this.Login(dados, w);
                        else if (tipo == PacoteLote)
                            this.Lote(r, w);
                        else if (tipo == PacoteRpc)
                            this.Rpc(r, w);
                        else if (tipo == PacoteTransacao)
                            this.Transacao(r, w);
                        else if (tipo == PacoteAtencao)
                            this.EscreverDone(w, TokenDone, DoneAtencao, 0, 0);
                    }
                    catch (Exception ex)
                    {
                        MySqlException erroMariaDB = ex as MySqlException;
                        // Error numbers differ from SQL Server's: a MariaDB error keeps MariaDB's
                        // own number, and any other failure is reported as 50000 with class 16.
                        this.EscreverErro(w, erroMariaDB != null ? erroMariaDB.Number : 50000, 16, ex.Message);
                        this.EscreverDone(w, tipo == PacoteRpc ? TokenDoneProc : TokenDone, DoneErro, 0, 0);
                    }
                    this.Enviar(saida.ToArray());

                    if (tipo == PacoteLogin && continuar)
                        this._TamanhoPacote = BitConverter.ToInt32(dados, 8);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (this._Db != null)
                    this._Db.Dispose();
                this._Cliente.Close();
            }
        }

        /// <summary>
        /// Reads one message: its packets up to the one marked end of message (2.2.3.1.2).
        /// </summary>
        private bool LerMensagem(out byte pTipo, out byte pStatus, out byte[] pDados)
        {
            MemoryStream corpo = new MemoryStream();
            byte[] cabecalho = new byte[8];
            pTipo = 0;
            pStatus = 0;
            pDados = null;
            bool primeiro = true;
            do
            {
                if (!this.LerExato(cabecalho))
                    return false;
                if (primeiro)
                {
                    pTipo = cabecalho[0];
                    pStatus = cabecalho[1];
                    primeiro = false;
                }
                byte[] parte = new byte[((cabecalho[2] << 8) | cabecalho[3]) - 8];
                if (!this.LerExato(parte))
                    return false;
                corpo.Write(parte, 0, parte.Length);
            } while ((cabecalho[1] & 0x01) == 0);
            pDados = corpo.ToArray();
            return true;
        }

        private bool LerExato(byte[] pBuffer)
        {
            int lidos = 0;
            while (lidos < pBuffer.Length)
            {
                int n = this._Fluxo.Read(pBuffer, lidos, pBuffer.Length - lidos);
                if (n == 0)
                    return false;
                lidos += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result, split into packets of the negotiated size.
        /// </summary>
        private void Enviar(byte[] pDados)
        {
            int posicao = 0;
            do
            {
                int n = Math.Min(this._TamanhoPacote - 8, pDados.Length - posicao);
                byte[] pacote = new byte[n + 8];
                pacote[0] = PacoteResposta;
                pacote[1] = (byte)(posicao + n == pDados.Length ? 0x01 : 0x00);
                pacote[2] = (byte)((n + 8) >> 8);
                pacote[3] = (byte)(n + 8);
                pacote[5] = 51;
                pacote[6] = this._IdPacote++;
                Buffer.BlockCopy(pDados, posicao, pacote, 8, n);
                this._Fluxo.Write(pacote, 0, pacote.Length);
                posicao += n;
            } while (posicao < pDados.Length);
        }
        #endregion

        #region Pedidos

        /// <summary>
        /// PRELOGIN (2.2.6.5): version, encryption not supported, no instance, MARS off.
        /// </summary>
        private void PreLogin(BinaryWriter w)
        {
            byte[] opcoes = { 0x00, 0x01, 0x02, 0x04 };
            // The encryption value 2 answers that encryption is not supported, so the login and
            // its password travel unencrypted. SQL Server can instead offer or require encryption.
            byte[][] valores = { new byte[] { 12, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int deslocamento = opcoes.Length * 5 + 1;
            for (int i = 0; i < opcoes.Length; i++)
            {
                w.Write(opcoes[i]);
                w.Write(new byte[] { (byte)(deslocamento >> 8), (byte)deslocamento, 0, (byte)valores[i].Length });
                deslocamento += valores[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] valor in valores)
                w.Write(valor);
        }

        /// <summary>
        /// LOGIN7 (2.2.6.4): opens the MariaDB session with the login's user, password and database.
        /// A refusal goes back as an ERROR token and ends the connection.
        /// </summary>
        private bool Login(byte[] pDados, BinaryWriter w)
        {
            string usuario = this.CampoLogin(pDados, 40);
            string banco = this.CampoLogin(pDados, 68);
            int inicioSenha = BitConverter.ToUInt16(pDados, 44);
            byte[] senha = new byte[BitConverter.ToUInt16(pDados, 46) * 2];
            for (int i = 0; i < senha.Length; i++)
            {
                // The password travels with each byte XORed with 0xA5 and its nibbles swapped.
                int b = pDados[inicioSenha + i] ^ 0xA5;
                senha[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }

            MySqlConnectionStringBuilder texto = new MySqlConnectionStringBuilder();
            texto.Server = this._ServidorMariaDB;
            texto.Port = (uint)this._PortaMariaDB;
            texto.UserID = usuario;
            texto.Password = Encoding.Unicode.GetString(senha);
            texto.Database = banco;
            texto.AllowUserVariables = true;
            texto.Pooling = false;
            this._Db = new MySqlConnection(texto.ConnectionString);
            try
            {
                this._Db.Open();
            }
            catch (MySqlException ex)
            {
                // Every MariaDB error on opening, whatever its cause, comes back as 18456 with
                // class 14.
                this.EscreverErro(w, 18456, 14, ex.Message);
                this.EscreverDone(w, TokenDone, DoneErro, 0, 0);
                return false;
            }

            this.EscreverEnvChange(w, 1, this.BVarChar(banco), this.BVarChar("master"));
            this.EscreverEnvChange(w, 7, this.BVarByte(_Colacao), this.BVarByte(new byte[0]));
            this.EscreverEnvChange(w, 4, this.BVarChar(BitConverter.ToInt32(pDados, 8).ToString()), this.BVarChar("4096"));

            // LOGINACK (2.2.7.14): T-SQL interface, TDS 7.4, program name and version.
            MemoryStream ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            byte[] nome = this.BVarChar("SqlServerStandIn");
            ack.Write(nome, 0, nome.Length);
            ack.Write(new byte[] { 12, 0, 0, 0 }, 0, 4);
            this.EscreverToken(w, 0xAD, ack.ToArray());
            this.EscreverDone(w, TokenDone, 0, 0, 0);
            return true;
        }

        private string CampoLogin(byte[] pDados, int pPosicao)
        {
            return Encoding.Unicode.GetString(pDados, BitConverter.ToUInt16(pDados, pPosicao), BitConverter.ToUInt16(pDados, pPosicao + 2) * 2);
        }

        /// <summary>
        /// SQL batch (2.2.6.7): ALL_HEADERS, then the text.
        /// </summary>
        private void Lote(BinaryReader r, BinaryWriter w)
        {
            this.PularCabecalhos(r);
            byte[] texto = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
            long linhas = this.ExecutarTexto(Encoding.Unicode.GetString(texto), w, TokenDone);
            this.EscreverDone(w, TokenDone, linhas >= 0 ? DoneContagem : (ushort)0, 0, linhas);
        }

        /// <summary>
        /// RPC (2.2.6.6): sp_executesql, or a named procedure run as CALL. Each parameter becomes a
        /// MariaDB user variable; output parameters come back as RETURNVALUE tokens.
        /// </summary>
        private void Rpc(BinaryReader r, BinaryWriter w)
        {
            this.PularCabecalhos(r);
            ushort tamanhoNome = r.ReadUInt16();
            string nome = null;
            if (tamanhoNome == 0xFFFF)
            {
                ushort idProcedimento = r.ReadUInt16();
                // Only system procedure id 10, sp_executesql, is accepted. SQL Server also accepts
                // others by id, such as the prepare and execute procedures.
                if (idProcedimento != 10)
                    throw new NotSupportedException("Procedimento de sistema " + idProcedimento + " não suportado.");
            }
            else
                nome = Encoding.Unicode.GetString(r.ReadBytes(tamanhoNome * 2));
            r.ReadUInt16();

            List<ParametroRpc> parametros = new List<ParametroRpc>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                ParametroRpc p = new ParametroRpc();
                p.Nome = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                byte estado = r.ReadByte();
                p.Saida = (estado & 0x01) != 0;
                p.Tipo = this.LerTipo(r);
                p.Valor = this.LerValor(r, p.Tipo);
                parametros.Add(p);
                // fDefaultValue: the procedure's default is asked for. MariaDB parameters have none,
                // so this is SQL Server's answer for a parameter without a default.
                if ((estado & 0x02) != 0)
                    throw new InvalidOperationException("Procedure or function '" + (nome ?? "sp_executesql") + "' expects parameter '" + p.Nome + "', which was not supplied.");
            }

            // sp_executesql: @stmt, @params (the declarations), then the values.
            List<ParametroRpc> variaveis = nome == null ? parametros.GetRange(2, parametros.Count - 2) : parametros;
            this.DefinirVariaveis(variaveis);
            // A named procedure gets its parameters by position, in the order the client sent
            // them, whereas SQL Server binds RPC parameters by name.
            string texto = nome == null ? (string)parametros[0].Valor : "CALL " + nome + "(" + string.Join(", ", variaveis.ConvertAll(p => p.Nome)) + ")";
            this.ExecutarTexto(texto, w, TokenDoneInProc);

            List<ParametroRpc> saidas = variaveis.FindAll(p => p.Saida);
            if (saidas.Count > 0)
            {
                MySqlCommand cmd = new MySqlCommand("SELECT " + string.Join(", ", saidas.ConvertAll(p => p.Nome)), this._Db);
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    dr.Read();
                    for (int i = 0; i < saidas.Count; i++)
                        saidas[i].Valor = dr.GetValue(i);
                }
            }
            w.Write((byte)0x79);
            w.Write(0);
            foreach (ParametroRpc p in saidas)
            {
                // RETURNVALUE (2.2.7.19), with the type the client sent.
                w.Write((byte)0xAC);
                w.Write((ushort)parametros.IndexOf(p));
                w.Write(this.BVarChar(p.Nome));
                w.Write((byte)0x01);
                w.Write(0);
                w.Write((ushort)0x0001);
                this.EscreverTipo(w, p.Tipo);
                this.EscreverValor(w, p.Tipo, p.Valor);
            }
            this.EscreverDone(w, TokenDoneProc, 0, 0, 0);
        }

        /// <summary>
        /// Transaction manager request (2.2.6.9): begin, commit or rollback on the MariaDB session,
        /// answered with the ENVCHANGE that carries the transaction descriptor.
        /// </summary>
        private void Transacao(BinaryReader r, BinaryWriter w)
        {
            this.PularCabecalhos(r);
            ushort pedido = r.ReadUInt16();
            if (pedido == 5)
            {
                new MySqlCommand("START TRANSACTION", this._Db).ExecuteNonQuery();
                this._Transacao++;
                this.EscreverEnvChange(w, 8, this.BVarByte(BitConverter.GetBytes(this._Transacao)), new byte[] { 0 });
            }
            else if (pedido == 7 || pedido == 8)
            {
                new MySqlCommand(pedido == 7 ? "COMMIT" : "ROLLBACK", this._Db).ExecuteNonQuery();
                this.EscreverEnvChange(w, (byte)(pedido == 7 ? 9 : 10), new byte[] { 0 }, this.BVarByte(BitConverter.GetBytes(this._Transacao)));
            }
            else
                throw new NotSupportedException("Pedido de transação " + pedido + " não suportado.");
            this.EscreverDone(w, TokenDone, 0, 0, 0);
        }

        private void PularCabecalhos(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadUInt32();
        }
        #endregion

        #region MariaDB

        private void DefinirVariaveis(List<ParametroRpc> pParametros)
        {
            foreach (ParametroRpc p in pParametros)
            {
                // Quoted, the user variable is not taken for the ?valor parameter of the same name.
                MySqlCommand cmd = new MySqlCommand("SET @`" + p.Nome.TrimStart('@') + "` = ?valor", this._Db);
                cmd.Parameters.Add(new MySqlParameter("?valor", p.Valor));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs pSQL on MariaDB. Each result set goes out as COLMETADATA and ROW tokens closed by a
        /// pTokenDone with its row count. Returns the rows affected, or -1.
        /// </summary>
        private long ExecutarTexto(string pSQL, BinaryWriter w, byte pTokenDone)
        {
            MySqlCommand cmd = new MySqlCommand(pSQL, this._Db);
            cmd.CommandTimeout = 0;
            using (MySqlDataReader dr = cmd.ExecuteReader())
            {
                do
                {
                    if (dr.FieldCount == 0)
                        continue;
                    DataTable esquema = dr.GetSchemaTable();
                    TipoTds[] tipos = new TipoTds[dr.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)dr.FieldCount);
                    for (int i = 0; i < tipos.Length; i++)
                    {
                        tipos[i] = this.TipoDaColuna(dr.GetFieldType(i), dr.GetDataTypeName(i), esquema.Rows[i]);
                        w.Write(0);
                        w.Write((ushort)0x0001);
                        this.EscreverTipo(w, tipos[i]);
                        w.Write(this.BVarChar(dr.GetName(i)));
                    }

                    long linhas = 0;
                    while (dr.Read())
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < tipos.Length; i++)
                        {
                            object valor = dr.IsDBNull(i) ? DBNull.Value : tipos[i].Codigo == TipoNVarChar ? dr.GetString(i) : dr.GetValue(i);
                            this.EscreverValor(w, tipos[i], valor);
                        }
                        linhas++;
                    }
                    this.EscreverDone(w, pTokenDone, DoneMais | DoneContagem, 0xC1, linhas);
                } while (dr.NextResult());
                return dr.RecordsAffected;
            }
        }

        /// <summary>
        /// int, bigint, decimal and bit keep their type; every other column goes as nvarchar(max).
        /// </summary>
        private TipoTds TipoDaColuna(Type pTipo, string pNomeTipo, DataRow pEsquema)
        {
            TipoTds t = new TipoTds();
            if (pTipo == typeof(bool) || (pNomeTipo == "BIT" && Convert.ToInt32(pEsquema["ColumnSize"]) == 1))
            {
                t.Codigo = TipoBitN;
                t.Tamanho = 1;
            }
            else if (pTipo == typeof(int) || pTipo == typeof(short) || pTipo == typeof(ushort) || pTipo == typeof(sbyte) || pTipo == typeof(byte))
            {
                t.Codigo = TipoIntN;
                t.Tamanho = 4;
            }
            else if (pTipo == typeof(long) || pTipo == typeof(uint))
            {
                t.Codigo = TipoIntN;
                t.Tamanho = 8;
            }
            else if (pTipo == typeof(decimal))
            {
                // Decimal columns always go out with precision 38 and the column's scale, while
                // SQL Server reports the column's own precision.
                t.Codigo = TipoDecimalN;
                t.Tamanho = 17;
                t.Precisao = 38;
                t.Escala = Convert.ToByte(pEsquema["NumericScale"]);
            }
            else
            {
                // Dates, floating-point, text and every other type reach the client as
                // nvarchar(max) strings, where SQL Server sends each column's own type.
                t.Codigo = TipoNVarChar;
                t.Tamanho = 0xFFFF;
            }
            return t;
        }
        #endregion

        #region Tipos e valores

        private TipoTds LerTipo(BinaryReader r)
        {
            TipoTds t = new TipoTds();
            t.Codigo = r.ReadByte();
            if (t.Codigo == TipoVarChar || t.Codigo == TipoNVarChar)
            {
                t.Tamanho = r.ReadUInt16();
                r.ReadBytes(5);
            }
            else if (t.Codigo == TipoIntN || t.Codigo == TipoBitN || t.Codigo == TipoDecimalN || t.Codigo == TipoNumericN)
            {
                t.Tamanho = r.ReadByte();
                if (t.Codigo == TipoDecimalN || t.Codigo == TipoNumericN)
                {
                    t.Precisao = r.ReadByte();
                    t.Escala = r.ReadByte();
                }
            }
            else
                throw new NotSupportedException("Tipo TDS 0x" + t.Codigo.ToString("X2") + " não suportado.");
            return t;
        }

        private object LerValor(BinaryReader r, TipoTds t)
        {
            if (t.Codigo == TipoVarChar || t.Codigo == TipoNVarChar)
            {
                byte[] bytes;
                if (t.Tamanho == 0xFFFF)
                {
                    // PLP (2.2.5.2.3): total length, then chunks up to a zero-length one.
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    MemoryStream partes = new MemoryStream();
                    for (uint n = r.ReadUInt32(); n > 0; n = r.ReadUInt32())
                        partes.Write(r.ReadBytes((int)n), 0, (int)n);
                    bytes = partes.ToArray();
                }
                else
                {
                    ushort n = r.ReadUInt16();
                    if (n == 0xFFFF)
                        return DBNull.Value;
                    bytes = r.ReadBytes(n);
                }
                return (t.Codigo == TipoNVarChar ? Encoding.Unicode : this._Ansi).GetString(bytes);
            }

            int tamanho = r.ReadByte();
            if (tamanho == 0)
                return DBNull.Value;
            if (t.Codigo == TipoDecimalN || t.Codigo == TipoNumericN)
            {
                bool positivo = r.ReadByte() == 1;
                int[] partes = new int[4];
                for (int i = 0; i < (tamanho - 1) / 4; i++)
                    partes[i] = r.ReadInt32();
                return new SqlDecimal(t.Precisao, t.Escala, positivo, partes).Value;
            }
            byte[] b = r.ReadBytes(tamanho);
            long valor = tamanho == 1 ? b[0] : tamanho == 2 ? BitConverter.ToInt16(b, 0) : tamanho == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
            if (t.Codigo == TipoBitN)
                return valor != 0;
            return valor;
        }

        private void EscreverTipo(BinaryWriter w, TipoTds t)
        {
            w.Write(t.Codigo);
            if (t.Codigo == TipoVarChar || t.Codigo == TipoNVarChar)
            {
                w.Write((ushort)t.Tamanho);
                w.Write(_Colacao);
                return;
            }
            w.Write((byte)t.Tamanho);
            if (t.Codigo == TipoDecimalN || t.Codigo == TipoNumericN)
            {
                w.Write(t.Precisao);
                w.Write(t.Escala);
            }
        }

        private void EscreverValor(BinaryWriter w, TipoTds t, object pValor)
        {
            bool nulo = pValor == null || pValor is DBNull;
            if (t.Codigo == TipoVarChar || t.Codigo == TipoNVarChar)
            {
                byte[] bytes = nulo ? null : (t.Codigo == TipoNVarChar ? Encoding.Unicode : this._Ansi).GetBytes(Convert.ToString(pValor, CultureInfo.InvariantCulture));
                if (t.Tamanho != 0xFFFF)
                {
                    w.Write(nulo ? (ushort)0xFFFF : (ushort)bytes.Length);
                    if (!nulo)
                        w.Write(bytes);
                    return;
                }
                w.Write(nulo ? ulong.MaxValue : (ulong)bytes.Length);
                if (nulo)
                    return;
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                return;
            }

            if (nulo)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)t.Tamanho);
            if (t.Codigo == TipoDecimalN || t.Codigo == TipoNumericN)
            {
                SqlDecimal d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(pValor)), t.Precisao, t.Escala);
                w.Write((byte)(d.IsPositive ? 1 : 0));
                for (int i = 0; i < (t.Tamanho - 1) / 4; i++)
                    w.Write(d.Data[i]);
            }
            else if (t.Codigo == TipoBitN)
                w.Write((byte)(Convert.ToBoolean(pValor) ? 1 : 0));
            else
            {
                long valor = Convert.ToInt64(pValor);
                if (t.Tamanho == 1)
                    w.Write((byte)valor);
                else if (t.Tamanho == 2)
                    w.Write((short)valor);
                else if (t.Tamanho == 4)
                    w.Write((int)valor);
                else
                    w.Write(valor);
            }
        }
        #endregion

        #region Tokens

        private void EscreverToken(BinaryWriter w, byte pToken, byte[] pCorpo)
        {
            w.Write(pToken);
            w.Write((ushort)pCorpo.Length);
            w.Write(pCorpo);
        }

        /// <summary>
        /// ENVCHANGE (2.2.7.9): pNovo and pAntigo already carry their length byte.
        /// </summary>
        private void EscreverEnvChange(BinaryWriter w, byte pTipo, byte[] pNovo, byte[] pAntigo)
        {
            MemoryStream corpo = new MemoryStream();
            corpo.WriteByte(pTipo);
            corpo.Write(pNovo, 0, pNovo.Length);
            corpo.Write(pAntigo, 0, pAntigo.Length);
            this.EscreverToken(w, 0xE3, corpo.ToArray());
        }

        /// <summary>
        /// ERROR (2.2.7.10): number, state, class, message, server, procedure, line.
        /// </summary>
        private void EscreverErro(BinaryWriter w, int pNumero, byte pClasse, string pMensagem)
        {
            MemoryStream corpo = new MemoryStream();
            BinaryWriter c = new BinaryWriter(corpo);
            c.Write(pNumero);
            c.Write((byte)1);
            c.Write(pClasse);
            c.Write((ushort)pMensagem.Length);
            c.Write(Encoding.Unicode.GetBytes(pMensagem));
            c.Write(this.BVarChar("SqlServerStandIn"));
            c.Write((byte)0);
            c.Write(1);
            this.EscreverToken(w, 0xAA, corpo.ToArray());
        }

        /// <summary>
        /// DONE, DONEPROC or DONEINPROC (2.2.7.6): status, current command, row count.
        /// </summary>
        private void EscreverDone(BinaryWriter w, byte pToken, ushort pStatus, ushort pComando, long pLinhas)
        {
            w.Write(pToken);
            w.Write(pStatus);
            w.Write(pComando);
            w.Write(pLinhas < 0 ? 0 : pLinhas);
        }

        private byte[] BVarChar(string pTexto)
        {
            byte[] texto = Encoding.Unicode.GetBytes(pTexto);
            byte[] b = new byte[texto.Length + 1];
            b[0] = (byte)pTexto.Length;
            Buffer.BlockCopy(texto, 0, b, 1, texto.Length);
            return b;
        }

        private byte[] BVarByte(byte[] pDados)
        {
            byte[] b = new byte[pDados.Length + 1];
            b[0] = (byte)pDados.Length;
            Buffer.BlockCopy(pDados, 0, b, 1, pDados.Length);
            return b;
        }
        #endregion
        #endregion
    }
}
