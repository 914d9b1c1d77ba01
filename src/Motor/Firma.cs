namespace Resguardo.Motor
{
    /// <summary>Resultado de comprobar si un ejecutable lleva firma digital válida, y de quién.</summary>
    public sealed class InfoFirma
    {
        public EstadoFirma Estado { get; set; }
        public string Firmante { get; set; }
        public string Organizacion { get; set; }
        public bool EsMicrosoft { get; set; }
        /// <summary>Firmado por el catálogo de firmas del sistema.</summary>
        public bool PorCatalogo { get; set; }
        /// <summary>
        /// Raw status code of the check, kept for diagnosis alongside Estado.
        /// </summary>
        public int Codigo { get; set; }
    }
}
