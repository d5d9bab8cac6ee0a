/*
 * Two input shapes. OcrPesquisa sends an image as base64 text with string coordinates. OcrLaco
 * carries the image as raw bytes in bImg and keeps Sequencia as a string.
 */
using System;
using System.Web;
namespace webApiRestPro.Models
{
    public class OcrPesquisa
    {
        public string idOculos { get; set; }
        public string sImagemBase64 { get; set; }
        public string sLatitude { get; set; }
        public string sLongitude { get; set; }
    }
    public class OcrLaco
    {
        public string idLaco { get; set; }
        public string Data { get; set; }
        public string Hora { get; set; }
        public string Faixa { get; set; }
        public string Placa { get; set; }
        public string Sequencia { get; set; }
        public Byte[] bImg { get; set; }
        public string Tipo { get; set; }
    }
    
}
