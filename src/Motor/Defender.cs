/*
 * Reads Microsoft Defender's status, preferences and threats through WMI, and runs Defender
 * actions by launching MpCmdRun.exe or PowerShell cmdlets through Util helpers. Estado combines
 * two WMI classes and the SecurityCenter2 product list into one EstadoDefender, and ignores
 * failures so that any part it cannot read keeps its default. Analizar runs a scan that only
 * reports findings and turns the console text into AmenazaDefender entries. Remediar scans again
 * with remediation on, and counts success only when the path is gone. Each MpCmdRun action looks
 * up the executable again and returns an error message when it is not found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Resguardo.Motor
{
    /// <summary>Estado del motor de protección de Windows Defender, leído igual que Seguridad de Windows.</summary>
    public sealed class EstadoDefender
    {
        /// <summary>
        /// True only when an MSFT_MpComputerStatus instance was returned. When it is false, the
        /// other status fields keep their defaults.
        /// </summary>
        public bool Disponible { get; set; }
        public bool Antivirus { get; set; }
        public bool TiempoReal { get; set; }
        public bool Comportamiento { get; set; }
        /// <summary>
        /// Nullable, so that a property that is missing or not a bool stays null and is not taken
        /// as false.
        /// </summary>
        public bool? Alteraciones { get; set; }
        public DateTime? FirmasActualizadas { get; set; }
        public int? EdadFirmasDias { get; set; }
        public DateTime? UltimoAnalisisCompleto { get; set; }
        /// <summary>
        /// Raw PUAProtection integer from MSFT_MpPreference, or null when it is not reported.
        /// ActivarPua sets it to 1.
        /// </summary>
        public int? Pua { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// These three lists stay null when MSFT_MpPreference could not be read or when
        /// ExclusionesSinPermiso is set. Otherwise they hold only the non-blank entries.
        /// </summary>
        public List<string> ExclusionesRuta { get; set; }
        public List<string> ExclusionesExtension { get; set; }
        public List<string> ExclusionesProceso { get; set; }
        /// <summary>Administrador de protección: las exclusiones las controla ese programa; no se enumeran aquí.</summary>
        public bool ExclusionesSinPermiso { get; set; }
        /// <summary>
        /// Display name returned by OtroAntivirusActivo, or null.
        /// </summary>
        public string OtroAntivirus { get; set; }
    }

    /// <summary>Amenaza detectada por WMI (root\Microsoft\Windows\Defender).</summary>
    public sealed class AmenazaDefender
    {
        /// <summary>
        /// Path taken from the first matching file or containerfile line of the threat, or null
        /// when there is none.
        /// </summary>
        public string Archivo { get; set; }
        /// <summary>La amenaza está dentro de un comprimido: el comprimido que la contiene.</summary>
        public string Contenedor { get; set; }
        public string Nombre { get; set; }
    }

    public static class Defender
    {
        private const string EspacioWmi = @"root\Microsoft\Windows\Defender";

        /// <summary>Ruta del analizador de la línea de comandos de Microsoft Defender.</summary>
        public static string MpCmdRun
        {
            // Tries the registry InstallLocation value first and then the Program Files folder,
            // and returns null when neither file exists. Registry and disk are checked again on
            // every access.
            get
            {
                try
                {
                    using (RegistryKey clave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender"))
                    {
                        // The pattern match turns down non-string and empty values. Registry
                        // errors fall to the empty catch, so the Program Files fallback still
                        // runs.
                        if (clave?.GetValue("InstallLocation") is string lugar && !string.IsNullOrEmpty(lugar))
                        {
                            string ruta = Path.Combine(lugar, "MpCmdRun.exe");
                            if (File.Exists(ruta)) return ruta;
                        }
                    }
                }
                catch { }
                string porDefecto = Path.Combine(Util.ProgramFiles, "Windows Defender", "MpCmdRun.exe");
                return File.Exists(porDefecto) ? porDefecto : null;
            }
        }

        /// <summary>
        /// Returns the first instance the query yields, or null when there is none. Any further
        /// instances are ignored.
        /// </summary>
        private static ManagementObject Primero(string clase)
        {
            using (var busqueda = new ManagementObjectSearcher(EspacioWmi, "SELECT * FROM " + clase))
                foreach (ManagementBaseObject o in busqueda.Get())
                    return (ManagementObject)o;
            return null;
        }

        /// <summary>
        /// Expects a WMI DMTF datetime string of at least 14 characters. Values that start with
        /// 1601 or 0000, shorter values, non-strings and strings that fail to parse all give null.
        /// </summary>
        private static DateTime? Fecha(object v)
        {
            try
            {
                if (v is string cadenaFecha && cadenaFecha.Length >= 14
                    && !cadenaFecha.StartsWith("1601") && !cadenaFecha.StartsWith("0000"))
                    return ManagementDateTimeConverter.ToDateTime(cadenaFecha);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Anything that is not a string array, including null, gives an empty list. Blank entries
        /// are dropped, so {"C:\x", "", " "} becomes ["C:\x"].
        /// </summary>
        private static List<string> Lista(object v)
        {
            if (!(v is string[] datos)) return new List<string>();
            return datos.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }

        /// <summary>Estado real del motor de protección (clase WMI MSFT_MpComputerStatus).</summary>
        public static EstadoDefender Estado()
        {
            // Each WMI class is read inside its own try, so a failure reading the status does not
            // stop the preferences from being read.
            var estado = new EstadoDefender();
            try
            {
                ManagementObject o = Primero("MSFT_MpComputerStatus");
                if (o != null)
                {
                    estado.Disponible = true;
                    // A missing or non-bool value counts as false here, unlike Alteraciones, which
                    // keeps null.
                    estado.Antivirus = (o["AntivirusEnabled"] as bool?) ?? false;
                    estado.TiempoReal = (o["RealTimeProtectionEnabled"] as bool?) ?? false;
                    estado.Comportamiento = (o["BehaviorMonitorEnabled"] as bool?) ?? false;
                    estado.Alteraciones = o["IsTamperProtected"] as bool?;
                    estado.FirmasActualizadas = Fecha(o["AntivirusSignatureLastUpdated"]);
                    // Checked for null first. Convert accepts whichever numeric type WMI boxes the
                    // value in.
                    if (o["AntivirusSignatureAge"] != null) estado.EdadFirmasDias = Convert.ToInt32(o["AntivirusSignatureAge"]);
                    estado.UltimoAnalisisCompleto = Fecha(o["FullScanEndTime"]);
                    estado.Version = o["AMProductVersion"] as string;
                }
            }
            catch { }
            try
            {
                ManagementObject o = Primero("MSFT_MpPreference");
                if (o != null)
                {
                    if (o["PUAProtection"] != null) estado.Pua = Convert.ToInt32(o["PUAProtection"]);
                    List<string> exclusiones = Lista(o["ExclusionPath"]);
                    // If any path exclusion starts with "N/A", only the flag is set and all three
                    // exclusion lists are left null.
                    if (exclusiones.Any(x => x.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)))
                        estado.ExclusionesSinPermiso = true;
                    else
                    {
                        estado.ExclusionesRuta = exclusiones;
                        estado.ExclusionesExtension = Lista(o["ExclusionExtension"]);
                        estado.ExclusionesProceso = Lista(o["ExclusionProcess"]);
                    }
                }
            }
            catch { }
            // Called outside the try blocks, because it catches its own exceptions.
            estado.OtroAntivirus = OtroAntivirusActivo();
            return estado;
        }

        /// <summary>Nombre del antivirus de terceros si hay uno activo; null si el único es el de Windows.</summary>
        public static string OtroAntivirusActivo()
        {
            try
            {
                using (var busqueda = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                    foreach (ManagementObject o in busqueda.Get())
                    {
                        // Returns the first product whose name mentions neither Windows Defender
                        // nor Microsoft Defender and whose productState has the 0x1000 bit set. A
                        // null productState becomes 0 and never passes the test.
                        string nombre = o["displayName"] as string;
                        uint estado = Convert.ToUInt32(o["productState"] ?? 0);
                        if (nombre != null && !Util.Contiene(nombre, "Windows Defender") && !Util.Contiene(nombre, "Microsoft Defender") && (estado & 0x1000) != 0)
                            return nombre;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>Amenazas pendientes de resolver (MSFT_MpThreat activas).</summary>
        public static List<AmenazaDefender> AmenazasActivas()
        {
            // Only threats whose IsActive is true are kept. If an error occurs partway, the
            // entries collected so far are still returned.
            var lista = new List<AmenazaDefender>();
            try
            {
                using (var busqueda = new ManagementObjectSearcher(EspacioWmi, "SELECT * FROM MSFT_MpThreat"))
                    foreach (ManagementObject o in busqueda.Get())
                    {
                        if (!((o["IsActive"] as bool?) ?? false)) continue;
                        // Takes the text after the first "file:_" or "containerfile:_" prefix,
                        // ignoring case. For example, "file:_C:\a.exe" gives "C:\a.exe". With no
                        // match, Archivo is null.
                        string archivo = Lista(o["Resources"])
                            .Select(r => Regex.Match(r, @"^(?:file|containerfile):_(.+)$", RegexOptions.IgnoreCase)).Where(m => m.Success)
                            .Select(m => m.Groups[1].Value).FirstOrDefault();
                        lista.Add(new AmenazaDefender { Nombre = o["ThreatName"] as string, Archivo = archivo });
                    }
            }
            catch { }
            return lista;
        }

        /// <summary>Analiza una ruta a fondo; devuelve solo lo que encontró este análisis y no se resolvió solo.</summary>
        public static List<AmenazaDefender> Analizar(string ruta, CancellationToken ct, Action<Process> alIniciar = null)
        {
            var detecciones = new List<AmenazaDefender>();
            string mpCmdRun = MpCmdRun;
            // When MpCmdRun is missing, the path is empty or the target does not exist, the result
            // is an empty list, the same as a clean scan.
            if (mpCmdRun == null || string.IsNullOrEmpty(ruta) || (!File.Exists(ruta) && !Directory.Exists(ruta))) return detecciones;
            // A trailing backslash is trimmed so that "C:\dir\" does not end with \" and escape
            // the closing quote; a drive root keeps it, doubled, because a bare "C:" means the
            // drive's current folder. -DisableRemediation only reports findings and does not act
            // on them.
            string objetivo = ruta.TrimEnd('\\');
            if (objetivo.EndsWith(":")) objetivo += "\\\\";
            // For example, "D:\datos\" becomes -File "D:\datos", and "C:\" becomes -File "C:\\".
            string argumentos = "-Scan -ScanType 3 -File \"" + objetivo + "\" -DisableRemediation";
            string salida;
            // Only the captured output is used, and the exit code is dropped. alIniciar receives
            // the started process from Util.Ejecutar.
            try { salida = Util.Ejecutar(mpCmdRun, argumentos, ct, -1, Encoding.UTF8, alIniciar).salida; }
            catch (OperationCanceledException)
            {
                // Detener a medias dejaría el análisis en marcha y ocuparía el siguiente.
                try { Util.Ejecutar(mpCmdRun, "-Scan -Cancel", CancellationToken.None, 15000, Encoding.UTF8, null); } catch { }
                // After the cancel request, whose own errors are ignored, the cancellation is
                // rethrown so the caller still sees it.
                throw;
            }
            // Works as a small state machine. A "Threat :" line opens a new entry, and later
            // indented file or containerfile lines attach to the most recent entry. Resource lines
            // that come before any Threat line are dropped.
            AmenazaDefender actual = null;
            foreach (string linea in salida.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                Match m = ReAmenaza.Match(linea);
                if (m.Success)
                {
                    actual = new AmenazaDefender { Nombre = m.Groups[1].Value.Trim() };
                    detecciones.Add(actual);
                    continue;
                }
                m = ReArchivo.Match(linea);
                if (m.Success && actual != null)
                {
                    string archivo = m.Groups[2].Value.Trim();
                    // A containerfile line overwrites Contenedor, so the last one wins. Archivo
                    // keeps only the first file line.
                    if (Util.Igual(m.Groups[1].Value, "containerfile")) actual.Contenedor = archivo;
                    else if (actual.Archivo == null) actual.Archivo = archivo;
                }
            }
            return detecciones;
        }

        /// <summary>Remedia de verdad: vuelve a analizar con remediación y resuelve lo detectado con la acción configurada.</summary>
        public static bool Remediar(string ruta, out string error)
        {
            error = null;
            string mpCmdRun = MpCmdRun;
            if (mpCmdRun == null) { error = "No se encontró Microsoft Defender."; return false; }
            try
            {
                // Unlike Analizar, there is no -DisableRemediation here, so Defender applies its
                // configured action. The exit code and output are ignored. A null ruta gives -File
                // "".
                Util.Ejecutar(mpCmdRun, "-Scan -ScanType 3 -File \"" + ruta?.TrimEnd('\\') + "\"", CancellationToken.None, 300000, Encoding.UTF8, null);
                // Success is judged only by whether the path still exists after this 1.5-second
                // pause.
                Thread.Sleep(1500);
                if (!File.Exists(ruta) && !Directory.Exists(ruta)) return true;
                error = "Defender analizó el archivo pero sigue en su lugar. Prueba con «Poner en cuarentena» o reinicia como administrador.";
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Actualiza las firmas de virus como en Seguridad de Windows (MpCmdRun -SignatureUpdate).</summary>
        public static bool ActualizarFirmas(out string error)
        {
            error = null;
            string mpCmdRun = MpCmdRun;
            if (mpCmdRun == null) { error = "No se encontró Microsoft Defender."; return false; }
            try
            {
                (int codigo, _) = Util.Ejecutar(mpCmdRun, "-SignatureUpdate", CancellationToken.None, 600000, Encoding.UTF8, null);
                // Only exit code 0 counts as success. Any other code is put into the error
                // message.
                if (codigo == 0) return true;
                error = "Microsoft Defender no pudo actualizarse (código " + codigo + "). Revisa tu conexión a internet.";
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Activa la protección contra aplicaciones potencialmente no deseadas.</summary>
        public static bool ActivarPua(out string error)
        {
            // Both the result and the error text come from Util.PowerShellAdmin.
            return Util.PowerShellAdmin("Set-MpPreference -PUAProtection 1", out error);
        }

        /// <summary>Quita una exclusión (tipo: Path, Extension o Process).</summary>
        public static bool QuitarExclusion(string tipo, string valor, out string error)
        {
            // Any type other than "Extension" or "Process", including null, maps to
            // -ExclusionPath. The value is wrapped by Util.Comillas before it is added to the
            // command.
            string parametro = tipo == "Extension" ? "-ExclusionExtension" : tipo == "Process" ? "-ExclusionProcess" : "-ExclusionPath";
            return Util.PowerShellAdmin("Remove-MpPreference " + parametro + " " + Util.Comillas(valor), out error);
        }

        /// <summary>Quita del historial las amenazas activas (Remove-MpThreat).</summary>
        public static bool QuitarAmenazasActivas(out string error)
        {
            // Runs with no parameters, so it affects every active threat and not one chosen entry.
            return Util.PowerShellAdmin("Remove-MpThreat", out error);
        }

        /// <summary>Inicia un análisis completo y vuelve sin esperar.</summary>
        public static bool AnalisisCompletoEnSegundoPlano(out string error)
        {
            error = null;
            string mpCmdRun = MpCmdRun;
            if (mpCmdRun == null) { error = "No se encontró Microsoft Defender."; return false; }
            try
            {
                // Neither waited on nor disposed. A true result means the process started, not
                // that the scan finished.
                Process.Start(new ProcessStartInfo(mpCmdRun, "-Scan -ScanType 2") { UseShellExecute = false, CreateNoWindow = true });
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Abre la seguridad de Windows en la sección indicada.</summary>
        public static void AbrirSeguridadWindows(string pagina = "threatsettings")
        {
            // If the windowsdefender: URI cannot be opened, the Settings page is tried instead. A
            // failure of both is silent.
            try { Process.Start(new ProcessStartInfo("windowsdefender://" + pagina) { UseShellExecute = true }); }
            catch
            {
                try { Process.Start(new ProcessStartInfo("ms-settings:windowsdefender") { UseShellExecute = true }); }
                catch { }
            }
        }
        /// <summary>
        /// ReAmenaza matches unindented "Threat :" lines. ReArchivo requires leading whitespace,
        /// which ties a resource line to the threat above it.
        /// </summary>
        private static readonly Regex ReAmenaza = new Regex(@"^Threat\s*:\s*(.+)$", RegexOptions.Compiled);
        private static readonly Regex ReArchivo = new Regex(@"^\s+(file|containerfile)\s*:\s*(.+)$", RegexOptions.Compiled);
    }
}
