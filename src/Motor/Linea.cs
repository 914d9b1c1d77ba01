using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resguardo.Motor;

/// <summary>Una línea de comandos separada en programa y argumentos.</summary>
public sealed class Comando
{
    /// <summary>La línea tal como estaba escrita.</summary>
    public string Original { get; set; }
    public string Ejecutable { get; set; }
    /// <summary>Lo que sigue al programa; "" cuando no hay nada.</summary>
    public string Argumentos { get; set; }
    /// <summary>Lo que el programa anfitrión ejecuta de verdad (la DLL de rundll32, el script
    /// de wscript…); null si no es un anfitrión o no se ve.</summary>
    public string Carga { get; set; }
}

/// <summary>
/// Lee líneas de comandos como las lee Windows: las de inicio, tareas, servicios, procesos y
/// desinstaladores.
/// </summary>
public static class Linea
{
    /// <summary>Separa una línea en programa, argumentos y carga; null si está vacía.</summary>
    public static Comando Analizar(string linea)
    {
        if (string.IsNullOrWhiteSpace(linea)) return null;
        string s = Environment.ExpandEnvironmentVariables(linea).Trim();

        // Services write their image path in kernel form.
        if (s.Empieza(@"\??\")) s = s.Substring(4);
        else if (s.Empieza(@"\SystemRoot\")) s = Util.Unir(Util.Windows, s.Substring(12));
        else if (s.Empieza(@"system32\")) s = Util.Unir(Util.Windows, s);

        string exe, args;
        if (s[0] == '"')
        {
            int fin = s.IndexOf('"', 1);
            exe = fin < 0 ? s.Substring(1) : s.Substring(1, fin - 1);
            args = fin < 0 ? "" : s.Substring(fin + 1);
        }
        else
        {
            // Unquoted, Windows tries each prefix ending at a space until one is a file, which
            // is how "C:\Program Files\App\app.exe -x" still runs; if none is, the first word.
            int i = s.IndexOf(' ');
            exe = i < 0 ? s : s.Substring(0, i);
            args = i < 0 ? "" : s.Substring(i + 1);
            for (int j = i; ; j = s.IndexOf(' ', j + 1))
            {
                string prefijo = j < 0 ? s : s.Substring(0, j);
                string existe = !EsRuta(prefijo) ? null
                    : File.Exists(prefijo) ? prefijo
                    : Util.Ext(prefijo) == "" && File.Exists(prefijo + ".exe") ? prefijo + ".exe" : null;
                if (existe != null) { exe = existe; args = j < 0 ? "" : s.Substring(j + 1); break; }
                if (j < 0) break;
            }
        }

        var c = new Comando { Original = linea, Ejecutable = Buscar(exe, true), Argumentos = args.Trim() };
        c.Carga = Carga(c);
        return c;
    }

    /// <summary>Lo que de verdad ejecutan los programas de Windows que ejecutan otras cosas.</summary>
    private static string Carga(Comando c)
    {
        var partes = Partes(c.Argumentos);
        string PrimeroSinOpcion() => partes.FirstOrDefault(p => !p.StartsWith("/") && !p.StartsWith("-"));

        switch (Programa(c.Ejecutable))
        {
            case "rundll32":
                // "x.dll,Entrada": the DLL is everything before the comma, quoted or not.
                int coma = c.Argumentos.IndexOf(',');
                return Archivo((coma < 0 ? c.Argumentos : c.Argumentos.Substring(0, coma)).Trim().Trim('"'));
            case "regsvr32":
            case "wscript":
            case "cscript":
                return Archivo(PrimeroSinOpcion());
            case "mshta":
                // mshta also takes a URL or inline script; only a file on disk counts.
                var hta = Archivo(partes.FirstOrDefault());
                return hta != null && File.Exists(hta) ? hta : null;
            case "powershell":
            case "pwsh":
                int k = partes.FindIndex(p => p.Igual("-File") || p.Igual("-f"));
                return k >= 0 && k + 1 < partes.Count ? Archivo(partes[k + 1]) : null;
        }
        return null;
    }

    /// <summary>Una ruta de archivo, buscada si es un nombre suelto; null si es una URL o
    /// código (javascript:, vbscript:), que no son archivos.</summary>
    private static string Archivo(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s[0] == ':' || s.Length > 2 && s.IndexOf(':', 2) >= 0) return null;
        return Buscar(s, false);
    }

    /// <summary>
    /// Un nombre sin carpeta se busca donde lo busca Windows: System32, la carpeta de Windows y
    /// el PATH. Si no aparece se deja como estaba.
    /// </summary>
    private static string Buscar(string nombre, bool conExe)
    {
        if (string.IsNullOrEmpty(nombre) || EsRuta(nombre)) return nombre;
        string n = conExe && Util.Ext(nombre) == "" ? nombre + ".exe" : nombre;
        var carpetas = new[] { Util.System32, Util.Windows }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var carpeta in carpetas)
        {
            if (string.IsNullOrWhiteSpace(carpeta)) continue;
            string ruta = Util.Unir(carpeta.Trim().Trim('"'), n);
            if (File.Exists(ruta)) return ruta;
        }
        return nombre;
    }

    /// <summary>El nombre del programa sin carpeta ni extensión, en minúsculas: "powershell".</summary>
    internal static string Programa(string ruta)
    {
        string n = Util.Nombre(ruta);
        return n.Substring(0, n.Length - Util.Ext(n).Length).ToLowerInvariant();
    }

    // Both separators are valid on Windows.
    private static bool EsRuta(string s) => s.IndexOf('\\') >= 0 || s.IndexOf('/') >= 0;

    /// <summary>Los argumentos separados por espacios, respetando las comillas (que se quitan).</summary>
    private static List<string> Partes(string args)
    {
        var res = new List<string>();
        var actual = new System.Text.StringBuilder();
        bool comillas = false, hay = false;
        foreach (char ch in args ?? "")
        {
            if (ch == '"') { comillas = !comillas; hay = true; }
            else if (char.IsWhiteSpace(ch) && !comillas)
            {
                if (hay) res.Add(actual.ToString());
                actual.Clear(); hay = false;
            }
            else { actual.Append(ch); hay = true; }
        }
        if (hay) res.Add(actual.ToString());
        return res;
    }
}
