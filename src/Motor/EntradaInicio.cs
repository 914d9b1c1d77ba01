using System.Collections.Generic;

namespace Resguardo.Motor
{
    /// <summary>
    /// Una entrada del inicio del sistema, normalizada para poder puntuarla
    /// y, si hace falta, desactivarla sin saber nada del programa que la puso.
    /// </summary>
    public sealed class EntradaInicio
    {
        public string Tipo { get; set; }              // valor del registro, carpeta de Startup, tarea, servicio…
        public string Ubicacion { get; set; }         // dónde se guarda, para desactivarla
        public string Nombre { get; set; }
        public string Comando { get; set; }
        public string Origen { get; set; }
        public bool Desactivada { get; set; }         // ya está apagada (StartupApproved, «Disabled»…)
        public int PuntosBase { get; set; }           // lo que ya pesa por dónde está
        public string MotivoBase { get; set; }
        public Dictionary<string, string> Datos { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Lower-cased so the same entry found with different casing of origin, location or name
        /// produces one key; a null part joins as empty.
        /// </summary>
        public string Clave { get { return (Origen + "|" + Ubicacion + "|" + Nombre).ToLowerInvariant(); } }
    }
}
