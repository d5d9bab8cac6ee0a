using System.Configuration;
using webtnw;

namespace ClassPlacasSQLLight
{
    /// <summary>
    /// ClasseDml opened on the main database (Servidor, Banco), for the plate load in SQL mode.
    /// </summary>
    public class cmdBd : ClasseDml
    {
        public string _SErro { get { return SError; } }

        public bool abreBd()
        {
            sqlConnectionString = "Data Source=" + ConfigurationManager.AppSettings["Servidor"].ToString() + ";Initial Catalog=" + ConfigurationManager.AppSettings["Banco"].ToString() +
                ";Persist Security Info=True;Password=<db_password>; User ID=<db_user>; Connection Timeout=360";
            return abreConn();
        }

        public void fechaBd()
        {
            fechaConn();
        }
    }
}
