using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace webtnw
{
    /// <summary>
    /// Runs the callers' procedures with their own list of SQL literals, on the ADO.NET provider
    /// named by the ProvedorBD setting: System.Data.SqlClient (EXEC name args) or MySqlConnector
    /// (CALL name(args)). SError is null after a call that succeeded, else the error text.
    /// </summary>
    public class ClasseDml
    {
        public string sqlConnectionString;
        public DbConnection connection;
        public string SError;

        private readonly string sProvedor = ConfigurationManager.AppSettings["ProvedorBD"].ToString();

        public bool abreConn()
        {
            try
            {
                SError = null;
                connection = DbProviderFactories.GetFactory(sProvedor).CreateConnection();
                connection.ConnectionString = sqlConnectionString;
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                SError = "Erro Conexão: " + ex.Message;
                return false;
            }
        }

        public void fechaConn()
        {
            if (connection != null) connection.Close();
        }

        private DbCommand comando(string sProc, string sParam)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sProvedor == "System.Data.SqlClient" ? "EXEC " + sProc + " " + sParam : "CALL " + sProc + "(" + sParam + ")";
            cmd.CommandTimeout = 360;
            return cmd;
        }

        private string erro(string sProc, Exception ex)
        {
            SError = "Erro Procedure " + sProc + ": " + ex.Message;
            return SError;
        }

        /// <summary>
        /// The tables the procedure selects; none when it fails. Every caller passes false as the
        /// third argument.
        /// </summary>
        public DataSet Execsel(string sProc, string sParam, bool bFlag = false)
        {
            DataSet ds = new DataSet();
            try
            {
                SError = null;
                DbDataAdapter da = DbProviderFactories.GetFactory(sProvedor).CreateDataAdapter();
                da.SelectCommand = comando(sProc, sParam);
                da.Fill(ds);
            }
            catch (Exception ex)
            {
                ds = new DataSet();
                erro(sProc, ex);
            }
            return ds;
        }

        /// <summary>
        /// The first value the procedure selects, as text; the error text when it fails.
        /// </summary>
        public string Exevalue(string sProc, string sParam)
        {
            try
            {
                SError = null;
                return Convert.ToString(comando(sProc, sParam).ExecuteScalar());
            }
            catch (Exception ex)
            {
                return erro(sProc, ex);
            }
        }

        /// <summary>
        /// The same, with the values passed as the parameters @p0, @p1... of the call.
        /// </summary>
        public string Exevalue(string sProc, object[] valores)
        {
            try
            {
                SError = null;
                string[] nomes = new string[valores.Length];
                for (int i = 0; i < valores.Length; i++) nomes[i] = "@p" + i;
                DbCommand cmd = comando(sProc, string.Join(",", nomes));
                for (int i = 0; i < valores.Length; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = nomes[i];
                    p.Value = valores[i] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                return Convert.ToString(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                return erro(sProc, ex);
            }
        }

        /// <summary>
        /// "1" when the procedure ran; the error text when it fails.
        /// </summary>
        public string ExecmdProc(string sProc, string sParam)
        {
            try
            {
                SError = null;
                comando(sProc, sParam).ExecuteNonQuery();
                return "1";
            }
            catch (Exception ex)
            {
                return erro(sProc, ex);
            }
        }
    }
}
