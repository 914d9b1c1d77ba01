using System;
using System.Collections.Generic;

namespace Resguardo.Motor
{
    /// <summary>
    /// Una observación del motor: un elemento, el veredicto y la acción que
    /// procede.
    /// </summary>
    public sealed class Hallazgo
    {
        /// <summary>Identidad estable del elemento.</summary>
        public string Clave { get; set; }

        public Severidad Severidad { get; set; }

        /// <summary>Categoría de presentación.</summary>
        public string Categoria { get; set; }

        public string Titulo { get; set; }
        public string Detalle { get; set; }

        /// <summary>Archivo al que apunta el elemento, cuando hay uno.</summary>
        public string Archivo { get; set; }

        /// <summary>Dónde se encontró: clave de registro, tarea, etc.</summary>
        public string Ubicacion { get; set; }

        /// <summary>Acción que el motor contempla.</summary>
        public Accion Accion { get; set; }

        /// <summary>Texto explicativo de la acción, para el informe.</summary>
        public string AccionTexto { get; set; }

        /// <summary>Autor del dictamen.</summary>
        public string Motor { get; set; }

        /// <summary>
        /// Starts empty so reasons can be appended without a null check, unless a caller assigns
        /// null.
        /// </summary>
        public List<string> Motivos { get; set; } = new List<string>();

        /// <summary>Datos en bruto del elemento, para quien quiera mirar más.</summary>
        public Dictionary<string, string> Datos { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns null both when the key is absent and when Datos has been set to null, so a null
        /// result does not tell these apart.
        /// </summary>
        public string Dato(string k)
        {
            string v;
            return Datos != null && Datos.TryGetValue(k, out v) ? v : null;
        }

        public string Sha256 { get; set; }
    }

    /// <summary>Resultado de una exploración.</summary>
    public sealed class Informe
    {
        public string Modo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        public bool Cancelado { get; set; }
        public bool Administrador { get; set; }

        public int Elementos { get; set; }
        public int Archivos { get; set; }
        public int Consultas { get; set; }
        public int Ignorados { get; set; }

        /// <summary>
        /// Initialised empty so an empty or cancelled scan still yields a usable report with no
        /// findings.
        /// </summary>
        public List<Hallazgo> Hallazgos { get; set; } = new List<Hallazgo>();
        public List<string> Avisos { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by name so each timed step keeps one entry; storing the same key again replaces
        /// the earlier value.
        /// </summary>
        public Dictionary<string, double> Tiempos { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>Estado del avance de una exploración.</summary>
    public sealed class Avance
    {
        public string Estado { get; set; }
        public string Texto { get; set; }

        /// <summary>Fase de la búsqueda en curso, o -1 fuera de ella.</summary>
        public int Fase { get; set; } = -1;

        /// <summary>Porcentaje completado, o -1 cuando no hay medida.</summary>
        public double Porcentaje { get; set; } = -1;

        /// <summary>
        /// Running counts that mirror Elementos, Archivos and Consultas in Informe, so progress can
        /// be shown before the report is complete.
        /// </summary>
        public int Elementos { get; set; }
        public int Archivos { get; set; }
        public int Consultas { get; set; }
    }
}
