/*
 * A data record holding an agency and two plates as strings, with enquadramentos and start and end
 * dates as untyped objects.
 */
using System;
using System.Web;

namespace webApiRestPro
{
    public class Dados
    {
        public string ORGAO { get; set; }
        public string PLACA1 { get; set; }
        public string PLACA2 { get; set; }
        public Object ENQUADRAMENTOS { get; set; }
        public Object DATAINICIO { get; set; }
        public Object DATAFINAL { get; set; }
    }
}
