using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Resguardo.Motor;

/// <summary>
/// Las reglas de comportamiento: qué rasgos de un archivo o de una línea de comandos suman
/// puntos, con el motivo que se le enseña al usuario, y qué severidad dan los puntos.
/// </summary>
public static class Heuristica
{
    private static readonly HashSet<string> Ejecutables = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".scr", ".com", ".pif", ".cpl", ".msi" };

    private static readonly HashSet<string> Scripts = new(StringComparer.OrdinalIgnoreCase)
        { ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".hta", ".ps1", ".bat", ".cmd" };

    private static readonly HashSet<string> Navegadores = new(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore" };

    // What people open without a second thought: the disguise of a double extension.
    private static readonly HashSet<string> Documentos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".rtf", ".txt", ".csv",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".wav", ".wmv",
    };

    private static readonly string[] ProgramasWindows =
    {
        "svchost.exe", "lsass.exe", "csrss.exe", "explorer.exe", "winlogon.exe", "services.exe",
        "rundll32.exe", "spoolsv.exe", "dllhost.exe", "conhost.exe", "taskhostw.exe",
    };

    // System programs that can fetch and run things from the internet.
    private static readonly HashSet<string> Descargadores = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell", "pwsh", "cmd", "mshta", "wscript", "cscript", "rundll32", "regsvr32", "bitsadmin", "certutil",
    };

    // \b keeps "iwr" from matching by chance inside a Base64 run.
    private static readonly Regex ReDescarga = new(
        @"https?://|DownloadString|DownloadFile|Invoke-WebRequest|\biwr\b|Net\.WebClient|Start-BitsTransfer|[-/]urlcache",
        RegexOptions.IgnoreCase);

    private static readonly Regex ReUrl = new(@"https?://", RegexOptions.IgnoreCase);

    public static bool EsEjecutable(string ruta) => Ejecutables.Contains(Util.Ext(ruta));
    public static bool EsScript(string ruta) => Scripts.Contains(Util.Ext(ruta));

    /// <summary>¿Es el programa de un navegador? Acepta el nombre con o sin ".exe".</summary>
    public static bool EsNavegador(string nombre)
    {
        string n = Util.Nombre(nombre);
        return Navegadores.Contains(n.Termina(".exe") ? n.Substring(0, n.Length - 4) : n);
    }

    /// <summary>¿Está dentro de la carpeta temporal, o de cualquier carpeta llamada Temp o Tmp?</summary>
    public static bool EnTemporal(string ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return false;
        if (Util.DentroDe(ruta, Util.Temp)) return true;
        // Both separators are valid on Windows; the last part is the item itself, not a folder.
        var partes = ruta.Split('\\', '/');
        return partes.Take(partes.Length - 1).Any(p => p.Igual("Temp") || p.Igual("Tmp"));
    }

    public static Severidad SeveridadDe(int puntos) =>
        puntos >= 120 ? Severidad.Critica
        : puntos >= 80 ? Severidad.Alta
        : puntos >= 50 ? Severidad.Media
        : puntos >= 25 ? Severidad.Baja
        : Severidad.Info;

    /// <summary>
    /// Puntúa un archivo por su reputación, su nombre, su firma y, si algo lo lanza, por dónde
    /// está.
    /// </summary>
    /// <param name="suelto">Encontrado en una carpeta (análisis de archivos, descargas) y no
    /// lanzado por nada: que esté en Descargas o en Temp es lo normal y no suma.</param>
    /// <param name="reputacion">Consultar la huella en el registro de Team Cymru.</param>
    public static Evaluacion EvaluarArchivo(string ruta, bool suelto, bool reputacion)
    {
        var e = new Evaluacion();
        if (!File.Exists(ruta))
        {
            e.Falta = true;
            e.Sumar(0, "El archivo ya no existe.");
            return e;
        }

        e.Firma = Firmas.Verificar(ruta);
        if (reputacion)
        {
            e.Sha1 = Reputacion.Sha1(ruta);
            e.Reputacion = Reputacion.Consultar(e.Sha1);
            if (e.MalwareConocido)
                e.Sumar(100, $"Es un archivo malicioso conocido: lo detecta el {e.Reputacion.Porcentaje} % de los antivirus según el registro de Team Cymru.");
        }

        // A file signed by Microsoft is named and placed by Windows itself, so neither its name
        // nor its folder says anything.
        if (!e.DeMicrosoft)
        {
            string nombre = Util.Nombre(ruta);
            string interior = Util.Ext(nombre.Substring(0, nombre.Length - Util.Ext(nombre).Length).TrimEnd());
            if ((EsEjecutable(nombre) || EsScript(nombre)) && Documentos.Contains(interior))
                e.Sumar(50, "Tiene doble extensión para hacerse pasar por un documento.");

            if (nombre.IndexOf('\u202E') >= 0)
                e.Sumar(60, "Su nombre lleva un carácter invisible que da la vuelta al texto para esconder su extensión real.");

            string n = nombre.ToLowerInvariant();
            string imitado = ProgramasWindows.FirstOrDefault(w =>
                n == w ? !Util.DentroDe(ruta, Util.Windows) : UnaLetra(n, w));
            if (imitado != null)
                e.Sumar(50, $"Su nombre imita al de {imitado}, un programa de Windows.");

            if (!suelto)
            {
                if (EnTemporal(ruta)) e.Sumar(30, "Se ejecuta desde una carpeta temporal.");
                else if (Util.DentroDe(ruta, Util.Descargas)) e.Sumar(30, "Se ejecuta desde la carpeta Descargas.");
                else if (Util.DentroDe(ruta, Util.Publico)) e.Sumar(30, "Se ejecuta desde la carpeta pública de los usuarios.");
            }
        }

        if (e.Firma.Estado == EstadoFirma.SinFirma && EsEjecutable(ruta))
            e.Sumar(10, "No tiene firma digital del fabricante.");
        else if (e.Firma.Estado == EstadoFirma.Invalida)
            e.Sumar(40, "Su firma digital no es válida: el archivo pudo ser modificado.");
        return e;
    }

    /// <summary>¿Se pasa de uno a otro cambiando, quitando o añadiendo una sola letra?</summary>
    private static bool UnaLetra(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 1 || a == b) return false;
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        // Past the first difference, the rest must match after skipping one letter in the longer
        // name (or in both, when the lengths are equal).
        int sa = a.Length >= b.Length ? 1 : 0, sb = b.Length >= a.Length ? 1 : 0;
        return a.Substring(i + sa) == b.Substring(i + sb);
    }

    /// <summary>Suma lo que delata la línea de comandos: PowerShell escondido, descargas,
    /// anfitriones que ejecutan código de internet y navegadores con algo añadido.</summary>
    public static void EvaluarComando(Comando c, Evaluacion e)
    {
        if (c == null) return;
        string programa = Linea.Programa(c.Ejecutable);
        string args = c.Argumentos ?? "";

        if (programa == "powershell" || programa == "pwsh")
        {
            bool codificado = false, oculta = false, sinPolitica = false;
            var partes = args.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < partes.Length; i++)
            {
                // PowerShell accepts prefixes of parameter names (-e, -enc, -w), so those match too.
                string p = partes[i], valor = i + 1 < partes.Length ? partes[i + 1].Trim('"', '\'') : "";
                if (p.Length < 2 || p[0] != '-' && p[0] != '/') continue;
                string nombre = p.Substring(1).ToLowerInvariant();
                if (nombre == "ec" || "encodedcommand".StartsWith(nombre, StringComparison.Ordinal))
                {
                    codificado = true;
                    // The hidden command is judged too; a malformed Base64 is simply not decoded.
                    try { args += " " + Encoding.Unicode.GetString(Convert.FromBase64String(valor)); }
                    catch (FormatException) { }
                }
                else if ("windowstyle".StartsWith(nombre, StringComparison.Ordinal) && valor.Igual("hidden"))
                    oculta = true;
                else if ((nombre == "ep" || nombre.Length >= 2 && "executionpolicy".StartsWith(nombre, StringComparison.Ordinal)) && valor.Igual("bypass"))
                    sinPolitica = true;
            }
            // Reasons in a fixed order, whatever the order of the switches.
            if (codificado) e.Sumar(50, "Ejecuta PowerShell con un comando escondido en Base64.");
            if (oculta) e.Sumar(20, "Abre PowerShell en una ventana oculta.");
            if (sinPolitica) e.Sumar(10, "Se salta la protección de PowerShell contra scripts no autorizados.");
        }

        if (Descargadores.Contains(programa) && ReDescarga.IsMatch(args))
            e.Sumar(40, "Descarga algo de internet cada vez que se ejecuta.");

        if (programa == "mshta" && (ReUrl.IsMatch(args) || args.Contiene("javascript:") || args.Contiene("vbscript:")))
            e.Sumar(50, "Usa mshta para ejecutar código de internet o escrito en la propia orden.");
        else if (programa == "rundll32" && args.Contiene("javascript:"))
            e.Sumar(50, "Usa rundll32 para ejecutar código JavaScript.");
        else if (programa == "regsvr32" && Regex.IsMatch(args, @"[-/]i:\s*""?https?://", RegexOptions.IgnoreCase))
            e.Sumar(50, "Usa regsvr32 para ejecutar un script de internet.");

        // Exactly what Navegadores.LimpiarArgumentos removes from a shortcut.
        if (EsNavegador(c.Ejecutable))
        {
            if (args.Contiene("--load-extension"))
                e.Sumar(40, "Abre el navegador con una extensión añadida (--load-extension).");
            if (args.Contiene("--proxy-server") || args.Contiene("--proxy-pac-url"))
                e.Sumar(40, "Hace pasar lo que navegas por un proxy.");
            if (ReUrl.IsMatch(args))
                e.Sumar(15, "Abre el navegador siempre en una página fija.");
        }
    }
}
