using System.Collections.Generic;

namespace Resguardo.Motor
{
    // ============================================================================================
    // Resultado de evaluar un elemento: puntos acumulados, motivos que los justifican, y lo
    // que se sabe de su firma y de su reputacion por hash.
    // ============================================================================================
    public sealed class Evaluacion
    {
        public int Puntos { get; set; }
        public InfoFirma Firma { get; set; }
        public string Sha1 { get; set; }
        public ResultadoReputacion Reputacion { get; set; }
        /// <summary>
        /// Falta is a flag only; it does not affect the score or any of the derived properties
        /// below.
        /// </summary>
        public bool Falta { get; set; }

        public List<string> Motivos { get; } = new List<string>();

        /// <summary>
        /// DeMicrosoft needs a valid signature as well as EsMicrosoft, so a stale or invalid
        /// InfoFirma never counts as Microsoft.
        /// </summary>
        public bool DeMicrosoft
        {
            get { return Firma != null && Firma.Estado == EstadoFirma.Valida && Firma.EsMicrosoft; }
        }

        public bool Firmado
        {
            get { return Firma != null && Firma.Estado == EstadoFirma.Valida; }
        }

        public bool MalwareConocido
        {
            get { return Reputacion != null && Reputacion.Conocido; }
        }

        public void Sumar(int puntos, string motivo)
        {
            Puntos += puntos;
            // Points are always added, but a repeated or empty reason is dropped, so Motivos can
            // list fewer items than there were Sumar calls.
            if (!string.IsNullOrEmpty(motivo) && !Motivos.Contains(motivo))
            {
                Motivos.Add(motivo);
            }
        }

        /// <summary>
        /// Suma los puntos y motivos de otra evaluacion. Con prefijo, cada motivo se anade
        /// detras de el con la primera letra en minuscula.
        /// </summary>
        public void Absorber(Evaluacion otra, string prefijo = null)
        {
            if (otra == null) return;

            Puntos += otra.Puntos;
            foreach (string motivo in otra.Motivos)
            {
                string texto = prefijo == null
                    ? motivo
                    : prefijo + char.ToLowerInvariant(motivo[0]) + motivo.Substring(1);
                if (!Motivos.Contains(texto))
                {
                    Motivos.Add(texto);
                }
            }

            // Only a known-malware reputation is taken over from the other evaluation, so a clean
            // result never replaces an existing one.
            if (otra.MalwareConocido)
            {
                Reputacion = otra.Reputacion;
            }
        }
    }
}
