/*
 * Pairs a record count with a list of Dados records.
 */
using System.Collections.Generic;
using System.Web;

namespace webApiRestPro
{
    public class Result
    {
        public int registros { get; set; }
        public List<Dados> dados { get; set; }
    }
}
