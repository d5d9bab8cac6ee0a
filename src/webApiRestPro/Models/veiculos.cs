/*
 * These classes mirror the fields ValidaDados reads from vehicle JSON. veiculos nests a Camera and
 * stores velocidade as a decimal. Cameras keeps numero as a long. Placa and Key carry the plate
 * and key inputs.
 */
using System.Web;

namespace webApiRestPro.Models
{
    public class veiculos
    {
        public string placa { get; set; }
        public decimal velocidade { get; set; }
        public string dataHora { get; set; }
        public string empresa { get; set; }
        public string key { get; set; }
        public Camera camera { get; set; }
    }

    public class Cameras
    {
        
        public long numero { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }

    }

    public class Placa
    {
        public string placa { get; set; }
        public string key { get; set; }
    }

    public class Key
    {
        public string key { get; set; }

    }
    
}
