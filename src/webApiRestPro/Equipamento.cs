/*
 * Holds an integer agency id and a string equipment id, both set by the constructor and writable
 * afterwards.
 */
using System.Web;

namespace webApiRestPro
{
    public class Equipamento 
    {
        public Equipamento(int orgaoid, string equiptoid) 
        {
            this.orgaoid = orgaoid;
            this.equiptoid = equiptoid;
        }
        public int orgaoid { get; set; }
        public string equiptoid { get; set; }

    }
}
