/*
 * Request shapes for plate lookups. PlacaModel receives its key, plate and lookup time through its
 * constructor. LapRadar nests a Camera whose coordinates are doubles, while DataHora stays a
 * string.
 */
using System;
using System.Web;

namespace webApiRestPro.Models
{
    public class PlacaModel
    {
        public PlacaModel(string key, string placa, DateTime dataPesquisa)
        {
            this.Key = key;
            this.Placa = placa;
            DataPesquisa = dataPesquisa;
        }

        public string Key { get; set; }
        public string Placa { get; set; }
        /// <summary>
        /// ValidaDados.validaRegistroPlacaV2 formats this value as yyyy-MM-dd, so the time of day
        /// never reaches the lookup.
        /// </summary>
        public DateTime DataPesquisa { get; set; }     
    }

    public class Camera
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Numero { get; set; }
    }
    public class LapRadar
    {
        public long ID { get; set; }
        public string Placa { get; set; }
        public string DataHora { get; set; }
        public Camera Camera { get; set; }
    }
}
