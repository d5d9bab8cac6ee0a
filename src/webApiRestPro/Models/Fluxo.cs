/*
 * Plain data-holder classes with only auto-properties and no behaviour, used as shapes for JSON or
 * form binding. Fluxo and Infracoes each describe a single record with a base64 image and
 * coordinates. FluxoVolVel and FluxoVoTam hold an integer Quantidade per equipamento, faixa and
 * period. ConsultaBD carries a query with its parameters and type, and RequestModel wraps raw
 * bytes. Dates, times, speeds and coordinates are all kept as strings, so nothing here checks
 * their format.
 */
using System.Web;

namespace webApiRestPro.Models
{
    public class Fluxo
    {
        public string equipamento { get; set; }
        public string data { get; set; }
        public string hora { get; set; }
        public string faixa { get; set; }
        public string placa { get; set; }
        public int sequencia { get; set; }
        /// <summary>
        /// The image travels as base64 text, not bytes, and this class applies no size limit to it.
        /// </summary>
        public string imagemBase64 { get; set; }
        public string tipo { get; set; }
        public string latitude { get; set; }
        /// <summary>
        /// The property is spelled longtitude, so incoming JSON must use that same spelling for the
        /// value to bind.
        /// </summary>
        public string longtitude { get; set; }

    }

    public class FluxoVolVel
    {
        public string equipamento { get; set; }
        public string faixa { get; set; }
        public string data { get; set; }
        public string periodoIni { get; set; }
        public string periodoFim { get; set; }
        public string intervaloVel { get; set; }
        /// <summary>
        /// The count belongs to the period from periodoIni to periodoFim and to the given
        /// intervaloVel.
        /// </summary>
        public int Quantidade { get; set; }
        public string domEnvio { get; set; }
    }

    public class FluxoVoTam
    {
        public string equipamento { get; set; }
        public string faixa { get; set; }
        public string data { get; set; }
        public string periodoIni { get; set; }
        public string periodoFim { get; set; }
        public string classificacao { get; set; }
        public int Quantidade { get; set; }
    }

    public class Infracoes
    {
        public string equipamento { get; set; }
        public string data { get; set; }
        public string hora { get; set; }
        public string faixa { get; set; }
        public string placa { get; set; }
        public string Local { get; set; }
        public string LimiteLocal { get; set; }
        public int sequencia { get; set; }
        public string imagemBase64 { get; set; }
        public string tipo { get; set; }
        public string vMedido { get; set; }
        public string vConsiderada { get; set; }
        public string enquadramento { get; set; }
        public string afericao { get; set; }
        public string certificado { get; set; }
        public string flagFinal { get; set; }
        public int totalFinal { get; set; }
        public string latitude { get; set; }
        public string longtitude { get; set; }
    }

    public class ConsultaBD
    {
        public string Consulta { get; set; }
        public string Paramentros { get; set; }
        public string Tipo { get; set; }
    }

    public sealed class RequestModel
    {
        public byte[] Files { get; set; }
    }
}
