/*
 * Keeps a local SQLite table of plates in step with a list fetched from a web API, and answers
 * lookups against it. AtualizaBancoDados posts the equipment identity, deserializes the reply and,
 * when the counts differ enough, passes the list to CadPlacas. CadPlacas inserts or updates each
 * plate through CadPlaca and AddV2 or UpdateV2, then calls DeleteV2 to drop rows not stamped that
 * day; in SQL mode it sends each plate to stored procedures through cmdBd instead. Every method
 * opens and closes its own connection through DbConnection, on the file named by the pathSql
 * setting. Lookups call checaBD first, which builds the file, table, view and seed rows on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Configuration;
using System.Data.SQLite;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using webApiRestPro;

namespace ClassPlacasSQLLight
{
    /// <summary>
    /// Row shape for the V2 Placas table; the three dates are written as yyyy-MM-dd text, so their
    /// time of day is dropped on save.
    /// </summary>
    public class Placas
    {
        public String Placa { get; set; }
        /// <summary>
        /// DatInicio and DatFinal bound the days on which ChecaPlacaVwV2 counts the plate; CadPlaca
        /// fills a missing bound with DateTime.MinValue or DateTime.MaxValue, which leaves that
        /// side of the window open.
        /// </summary>
        public DateTime DatInicio { get; set; }
        public DateTime DatFinal { get; set; }
        /// <summary>
        /// DatCadastro marks the load that last wrote the row; DeleteV2 removes rows whose value is
        /// older than the day it is given.
        /// </summary>
        public DateTime DatCadastro { get; set; }
        public Placas()
        {

        }
    }

    public class ClsPlacasSQLLight
    {
        /// <summary>
        /// Static, reassigned on each AtualizaBancoDados call and used only there.
        /// </summary>
        private static Requisicao requisicao;

        public ClsPlacasSQLLight()
        {
        }

        /// <summary>
        /// Opens a new connection on every call; each caller closes its own.
        /// </summary>
        private static SQLiteConnection DbConnection()
        {
            // The pathSql appSetting is the single location of the database; CriarBancoSQLite and
            // checaBD read the same key, so all three agree on the file.
            String sPath = System.Configuration.ConfigurationManager.AppSettings["pathSql"].ToString();
            SQLiteConnection sqliteConnection = new SQLiteConnection("Data Source=" + sPath + "; Version=3;");
            // Returned already open; callers wrap it in using, which closes it when their query
            // ends.
            sqliteConnection.Open();
            return sqliteConnection;
        }

        /// <summary>
        /// Driar o banco SQLite
        /// </summary>
        public static void CriarBancoSQLite()
        {
            try
            {
                String sPath = System.Configuration.ConfigurationManager.AppSettings["pathSql"].ToString();
                // CreateFile makes the database file at that path; any exception is rethrown to
                // the caller.
                SQLiteConnection.CreateFile(sPath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Criar a tablela do banco de dados
        /// </summary>
        public static bool CriarTabelaSQlite()
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // Two-column layout (Placa, Data) used by Add; IF NOT EXISTS makes repeat
                    // calls do nothing, and an existing V2 table is left as it is.
                    command.CommandText = "CREATE TABLE IF NOT EXISTS Placas(Placa Varchar(10), Data Datetime)";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Criar a tablela do banco de dados
        /// </summary>
        public static bool CriarTabelaSQliteV2()
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // V2 layout used by the V2 view and by AddV2, UpdateV2 and DeleteV2. With no
                    // IF NOT EXISTS this throws if a Placas table is already there, so checaBD
                    // calls it only right after creating a new file. UNIQUE on Placa rejects a
                    // second row with the same plate.
                    command.CommandText = "CREATE TABLE Placas(" +
                                            "Placa VARCHAR (10) UNIQUE" +
                                            " NOT NULL," +
                                            "DatInicio DATETIME     NOT NULL," +
                                            " DatFinal  DATETIME NOT NULL," +
                                            "DatCadastro DATETIME     NOT NULL);";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Criar a View do banco de dados
        /// </summary>
        public static bool CriarViewSQlite()
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // This view exposes only Placa, so ChecaPlacaVwV2 cannot query it; because of
                    // IF NOT EXISTS, whichever VwPlacas version is created first stays.
                    command.CommandText = "CREATE VIEW IF NOT EXISTS VwPlacas As SELECT Placa FROM Placas Order by Placa";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Criar a View do banco de dados
        /// </summary>
        public static bool CriarViewSQliteV2()
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // Adds DatInicio and DatFinal so ChecaPlacaVwV2 can test the validity window;
                    // ChecaPlacaVw, ChecaQntPlacas and both CadPlaca overloads also read through
                    // this view.
                    command.CommandText = "CREATE VIEW IF NOT EXISTS VwPlacas As SELECT Placa, DatInicio, DatFinal FROM Placas Order by Placa";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Criar indexação
        /// </summary>
        public static bool CriarIndexSQlite()
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // Without IF NOT EXISTS this throws when PlacaIdx already exists, and building
                    // it throws if duplicate plates are present; the V2 table already enforces
                    // uniqueness through its UNIQUE column.
                    command.CommandText = "CREATE UNIQUE INDEX PlacaIdx ON Placas(Placa);";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Recupera as Placas cadastradas
        /// </summary>
        public static DataTable GetPlacas()
        {
            SQLiteDataAdapter SQLiteDataAdapter = null;
            DataTable dt = new DataTable();
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM Placas Order By Placa";
                    // The adapter is built from the text and the connection, so the command object
                    // itself is never executed; Fill runs the query and loads every column into
                    // dt, which stays usable after the connection closes.
                    SQLiteDataAdapter = new SQLiteDataAdapter(command.CommandText, conexao);
                    SQLiteDataAdapter.Fill(dt);

                    return dt;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Recupera as Placas cadastradas
        /// </summary>
        public static DataTable GetPlaca(String sPlaca)
        {
            SQLiteDataAdapter SQLiteDataAdapter = null;
            DataTable dt = new DataTable();
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM Placas Where Placa = @Placa";
                    command.Parameters.AddWithValue("@Placa", sPlaca);
                    // The adapter wraps the command, so its @Placa parameter goes with the query;
                    // no match yields an empty table.
                    SQLiteDataAdapter = new SQLiteDataAdapter(command);
                    SQLiteDataAdapter.Fill(dt);

                    return dt;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adiciona um Placa
        /// </summary>
        public static void Add(Placas placa)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "INSERT INTO Placas(Placa, Data) values (@PLaca, @Data)";
                    command.Parameters.AddWithValue("@Placa", placa.Placa);
                    command.Parameters.AddWithValue("@Data", placa.DatCadastro);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adiciona um Placa
        /// </summary>
        public static void AddV2(Placas placa)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "INSERT INTO Placas(Placa, DatInicio, DatFinal, DatCadastro)" +
                                                    " values (@Placa, @DatInicio, @DatFinal, @DatCadastro)";
                    command.Parameters.AddWithValue("@Placa", placa.Placa);
                    // Each date is sent as yyyy-MM-dd text, so time of day is dropped, and
                    // DeleteV2 and ChecaPlacaVwV2 compare against text of that form, whose
                    // character order matches date order.
                    command.Parameters.AddWithValue("@DatInicio", placa.DatInicio.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@DatFinal", placa.DatFinal.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@DatCadastro", placa.DatCadastro.ToString("yyyy-MM-dd"));
                    // A plate already present breaks the UNIQUE constraint and the insert throws;
                    // the caller sees that exception.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Atualizar uma Placa
        /// </summary>
        public static void Update(Placas placa)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = new SQLiteCommand(conexao))
                {
                    // A null plate skips the update without error; only DatCadastro changes, and
                    // the validity dates stay as they were.
                    if (placa.Placa != null)
                    {
                        command.CommandText = "UPDATE Placas SET DatCadastro=@DatCadastro WHERE Placa=@Placa";
                        command.Parameters.AddWithValue("@Placa", placa.Placa);
                        command.Parameters.AddWithValue("@DatCadastro", placa.DatCadastro.ToString("yyyy-MM-dd"));
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Atualizar uma Placa
        /// </summary>
        public static int UpdateV2(Placas placa)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand comando = new SQLiteCommand(conexao))
                {
                    comando.CommandText = "UPDATE Placas SET DatInicio = @DatInicio, DatFinal = @DatFinal, DatCadastro = @DatCadastro " +
                        " WHERE Placa=@Placa";
                    comando.Parameters.AddWithValue("@Placa", placa.Placa);
                    comando.Parameters.AddWithValue("@DatInicio", placa.DatInicio.ToString("yyyy-MM-dd"));
                    comando.Parameters.AddWithValue("@DatFinal", placa.DatFinal.ToString("yyyy-MM-dd"));
                    comando.Parameters.AddWithValue("@DatCadastro", placa.DatCadastro.ToString("yyyy-MM-dd"));

                    // Returns the number of rows changed: 1 when the plate exists, 0 when it does
                    // not, because Placa is unique.
                    return comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Exclui uma Placa
        /// </summary>
        public static String Delete(String sPlaca)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = new SQLiteCommand(conexao))
                {
                    command.CommandText = "DELETE FROM Placas WHERE Placa=@PLaca";
                    command.Parameters.AddWithValue("@PLaca", sPlaca);
                    command.ExecuteNonQuery();
                    // Returns "1" whether or not a row matched; failures surface as exceptions
                    // instead.
                    return "1";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Exclui as Placas cadastradas antes de dataAtual
        /// </summary>
        public static String DeleteV2(DateTime dataAtual)
        {
            try
            {
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = new SQLiteCommand(conexao))
                {
                    // Text comparison on yyyy-MM-dd: a row stamped the same day as dataAtual
                    // compares equal and is kept, while rows from earlier days are removed.
                    // CadPlacas calls this after a load to drop plates that the load did not
                    // write.
                    command.CommandText = "DELETE FROM Placas WHERE DatCadastro < @DataAtual";
                    command.Parameters.AddWithValue("@DataAtual", dataAtual.ToString("yyyy-MM-dd"));
                    command.ExecuteNonQuery();
                    return "1";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Chec se a placa existe no banco
        /// </summary>
        public static String ChecaPlaca(String sPlaca)
        {
            try
            {
                // checaBD runs first so the file, table and view exist before the connection
                // opens.
                checaBD();
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT Count(*) as Retorno FROM Placas WHERE Placa=@PLaca";
                    command.Parameters.AddWithValue("@PLaca", sPlaca);
                    // COUNT(*) comes back as a number and is returned as its text, "0" when the
                    // plate is absent.
                    return command.ExecuteScalar().ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Chec se a placa existe no banco
        /// </summary>
        public static String ChecaPlacaVw(String sPlaca)
        {
            try
            {
                checaBD();
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    // Same count, but taken through the view; the V1 view has only Placa, which is
                    // all this query needs.
                    command.CommandText = "SELECT Count(*) as Retorno FROM VwPlacas WHERE Placa=@PLaca";
                    command.Parameters.AddWithValue("@PLaca", sPlaca);
                    return command.ExecuteScalar().ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Chec se a placa existe no banco
        /// </summary>
        public static String ChecaPlacaVwV2(String sPlaca, String sData)
        {
            try
            {
                checaBD();
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT Count(*) as Retorno FROM VwPlacas" +
                                        " WHERE Placa=@PLaca and @DataPesquisa between DatInicio and DatFinal";
                    command.Parameters.AddWithValue("@PLaca", sPlaca);
                    command.Parameters.AddWithValue("@DataPesquisa", sData);
                    return command.ExecuteScalar().ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  Verificar quantidade de placas no Banco de Dados
        /// </summary>
        public static int ChecaQntPlacas()
        {
            try
            {
                checaBD();
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT Count(*) as Ret FROM VwPlacas";
                    // Counts every row visible through the view; AtualizaBancoDados compares this
                    // with the API's record count.
                    return Convert.ToInt32(command.ExecuteScalar().ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Chec se a placa existe no banco
        /// </summary>
        public static String CadPlaca(String sPlaca)
        {
            try
            {
                checaBD();
                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT Count(*) as Retorno FROM VwPlacas WHERE Placa=@PLaca";
                    command.Parameters.AddWithValue("@PLaca", sPlaca);

                    // Only an absent plate is inserted, stamped now with an open-ended DatFinal;
                    // DatInicio keeps DateTime's default, MinValue. Returns "1" for an insert and
                    // "0" when the plate exists.
                    if (command.ExecuteScalar().ToString() == "0")
                    {
                        Placas placa = new Placas();
                        placa.Placa = sPlaca;
                        placa.DatCadastro = DateTime.Now;
                        placa.DatFinal = DateTime.MaxValue;
                        AddV2(placa);
                        return "1";
                    }
                    return "0";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Carga de placas
        /// </summary>
        public static String CadPlacas(List<Dados> lstDados, bool bSQL=false)
        {
            // An empty list returns "0" at once, so no rows are written and the DeleteV2 sweep
            // never runs on an empty reply.
            if (lstDados.Count>0)
            {
                string sRetorno = "0";

                // Console output is best-effort; any exception from writing is swallowed, both
                // here and in the loop.
                try
                {
                    Console.WriteLine("Quantidade de placas: " + lstDados.Count.ToString());
                }
                catch
                {
                }

                cmdBd cmdBd = null;
                // In SQL mode plates go to stored procedures through cmdBd instead of SQLite; if
                // abreBd reports failure, the error text is logged and "-1" returned before any
                // plate is sent.
                if (bSQL)
                {
                    cmdBd = new cmdBd();
                    if (!cmdBd.abreBd())
                    {
                        webApiRestPro.Services.ValidaDados.checaLog("Erro (abreBD): " + cmdBd._SErro);
                        Console.WriteLine("Erro (abreBD): " + cmdBd._SErro);
                        return "-1";
                    }
                }
                // Taken once before the loop, so every plate of this load is checked against the
                // same cut-off in the final delete.
                DateTime d = DateTime.Now;
                for (int i=0; i < lstDados.Count; i++)
                {
                    if (!bSQL)
                        sRetorno = CadPlaca(lstDados[i]);
                    else
                    {
                        // The plate is passed as a quoted SQL literal built by LiteralSql.
                        string sPlacaBD = LiteralSql(lstDados[i].PLACA1);
                        sRetorno = cmdBd.ExecmdProc("PPInsVeiculoVelvitro", sPlacaBD);
                    }

                    try
                    {
                        // Only "1" counts as success; on the SQLite path that is an insert, or an
                        // update that touched one row. The first other result is logged and stops
                        // the loop, leaving the later plates unwritten.
                        if (sRetorno == "1")
                            Console.WriteLine("Placa Index:" + i.ToString());
                        else
                        {
                            webApiRestPro.Services.ValidaDados.checaLog("Erro (gravaBD): " + sRetorno);
                            Console.WriteLine("Placa Index:" + sRetorno);
                            break;
                        }
                    }catch
                    {
                    }
                }
                // The cleanup runs even after the loop stops early. On the SQLite path its "1"
                // replaces the loop's last result; on the SQL path the loop's last result is
                // returned.
                if (!bSQL)
                    sRetorno = DeleteV2(d);
                else
                {
                    // Unlike the SQLite path, the SQL path's cut-off keeps the time of day and is
                    // passed as a quoted literal.
                    string sDataAtual = "'" + d.ToString("yyyy-MM-dd HH:mm:ss")+"'";
                    cmdBd.ExecmdProc("PPDelVeiculoVelvitro", sDataAtual);
                    cmdBd.fechaBd();
                }

                return sRetorno;
            }
            return "0";
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote; null becomes ''.
        /// Example: AB'C gives 'AB''C'.
        /// </summary>
        private static string LiteralSql(string valor)
        {
            return "'" + (valor ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Chec se a placa existe no banco
        /// </summary>
        public static String CadPlaca(Dados dados)
        {
            try
            {
                checaBD();
                Placas placa = new Placas();
                placa.Placa = dados.PLACA1;

                // A missing start or end date becomes DateTime.MinValue or DateTime.MaxValue,
                // leaving that side of the validity window open.
                DateTime dtIni = DateTime.MinValue;
                if (dados.DATAINICIO != null)
                    dtIni = Convert.ToDateTime(dados.DATAINICIO);
                placa.DatInicio = dtIni;

                DateTime dtFinal = DateTime.MaxValue;
                if (dados.DATAFINAL != null)
                    dtFinal = Convert.ToDateTime(dados.DATAFINAL);
                placa.DatFinal = dtFinal;
                // Stamped now on both insert and update, which keeps this plate out of the
                // DeleteV2 sweep that follows the load.
                placa.DatCadastro = DateTime.Now;


                using (SQLiteConnection conexao = DbConnection())
                using (SQLiteCommand command = conexao.CreateCommand())
                {
                    command.CommandText = "SELECT Count(*) as Retorno FROM VwPlacas WHERE Placa= @PLaca";
                    command.Parameters.AddWithValue("@PLaca", placa.Placa);

                    string sRetorno = command.ExecuteScalar().ToString();
                    // A count containing "0" inserts and returns "1"; a count containing "1"
                    // updates the existing row and returns the affected-row count as text.
                    if (sRetorno.Contains("0"))
                    {
                        AddV2(placa);
                        return "1";
                    }
                    else if (sRetorno.Contains("1"))
                    {
                        return UpdateV2(placa).ToString();
                    }
                    return "0";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Checa se tem o banco
        /// </summary>
        public static bool checaBD()
        {
            string sPath = System.Configuration.ConfigurationManager.AppSettings["pathSql"].ToString();

            // Setup runs only when the file is missing; an existing file returns true without any
            // check of its tables.
            if (!File.Exists(sPath))
            {
                String sCaminho = Path.GetDirectoryName(sPath);
                if (!Directory.Exists(sCaminho))
                    Directory.CreateDirectory(sCaminho);
                SQLiteConnection.CreateFile(sPath); // cridar o banco
                if (File.Exists(sPath))
                {
                    // Order matters: the view selects from the table, and the seed inserts need
                    // the V2 columns.
                    if (CriarTabelaSQliteV2())
                    {
                        if (CriarViewSQliteV2())
                        {
                            Placas placa = new Placas();

                            // The four seed rows share one object; AddV2 reads its values at each
                            // call, so only Placa changes between inserts. DatFinal is now, so
                            // their window closes on the creation day.
                            placa.DatInicio = DateTime.MinValue;
                            placa.DatFinal = DateTime.Now;
                            placa.DatCadastro = DateTime.Now;

                            placa.Placa = "ABC1234";
                            AddV2(placa);
                            placa.Placa = "NEW0812";
                            AddV2(placa);
                            placa.Placa = "COR1976";
                            AddV2(placa);
                            placa.Placa = "HHH8888";
                            AddV2(placa);
                        }
                        else return false;
                    }
                    else return false;
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Atualiza o Banco de Dados 
        /// </summary>
        public static String AtualizaBancoDados(string url)
        {
            try
            {
                string sModo = System.Configuration.ConfigurationManager.AppSettings["Modo"];
                string sEquipamento = System.Configuration.ConfigurationManager.AppSettings["Equipamento"];
                // A Modo value containing "sql" in any letter case selects the stored-procedure
                // path in CadPlacas.
                bool bSQL = sModo.ToLower().Contains("sql");

                requisicao = new Requisicao();
                //JSON para requisitar a sincronização das placas do equipamento
                string jsonList = JsonConvert.SerializeObject(new Equipamento(268610, sEquipamento));

                //retorna a lista de placas do equipamento
                string responseMSG = requisicao.BasicPost(url, jsonList);
                // A failed request ("-1" or "-1:" plus the error) is returned unchanged as the result.
                if (responseMSG.StartsWith("-1"))
                    return responseMSG;

                // The reply is expected to carry registros, the API's record count, and dados, the
                // list handed to CadPlacas.
                Result lista = JsonConvert.DeserializeObject<Result>(responseMSG);

                bool bGravaBD = true;
                if (!bSQL)
                {
                    // The load runs only when the counts differ by more than 5% of the local
                    // count. Example: 200 local and 215 from the API give a difference of 15,
                    // which is 7.5%, so the load runs; 200 against 205 gives 2.5% and is skipped.
                    // An empty table counts as 1 row, so 100 from the API gives 9900% and a load.
                    double dQntDB = ChecaQntPlacas();
                    double dApi = lista.registros;
                    double dDiff = 0;
                    double dPorc = 0;
                    if (dQntDB == 0)
                        dQntDB = 1;
                    if (dQntDB > dApi)
                        dDiff = dQntDB - dApi;
                    else
                        dDiff = dApi - dQntDB;
                    dPorc = ((dDiff * 100) / dQntDB);
                    // In SQL mode bGravaBD stays true, so every reply is loaded.
                    bGravaBD = (dPorc > 5);
                }

                //Persistir as placas
                if (bGravaBD)
                    CadPlacas(lista.dados, bSQL);

                // Returns "1" once the load has run or been skipped; CadPlacas's own result is not
                // passed on.
                return "1";
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
    }
}
