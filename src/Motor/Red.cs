using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Resguardo.Motor;

/// <summary>
/// Lo que desvía la navegación sin tocar el navegador: el archivo hosts y el proxy del usuario.
/// </summary>
public static class Red
{
    public static string RutaHosts => Util.Unir(Util.System32, @"drivers\etc\hosts");

    private const string ClaveInternet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>Los valores que DesactivarProxy cambia, y que por eso se guardan antes.</summary>
    private static readonly string[] ValoresProxy = { "ProxyEnable", "ProxyServer", "AutoConfigURL" };

    // Direcciones que no llevan a ninguna parte: una línea hacia ellas bloquea el nombre.
    private static readonly string[] Nulas = { "127.0.0.1", "::1", "0.0.0.0" };

    /// <summary>
    /// Sitios de Microsoft, Windows Update y fabricantes de antivirus. Malware blocks them so the
    /// computer can't update or download a cleaner. A name matches the domain or any name under it.
    /// </summary>
    private static readonly string[] SitiosSeguridad =
    {
        "microsoft.com", "windowsupdate.com", "windows.com",
        "kaspersky.com", "avast.com", "avg.com", "eset.com", "bitdefender.com", "norton.com",
        "symantec.com", "mcafee.com", "malwarebytes.com", "sophos.com", "trendmicro.com",
        "avira.com", "f-secure.com", "drweb.com", "pandasecurity.com",
    };

    public static List<Hallazgo> Revisar(List<string> avisos, ref int elementos)
    {
        var lista = new List<Hallazgo>();
        var hosts = Hosts(avisos, ref elementos);
        if (hosts is not null) lista.Add(hosts);
        var proxy = Proxy(ref elementos);
        if (proxy is not null) lista.Add(proxy);
        return lista;
    }

    private static bool DeSeguridad(string nombre)
        => SitiosSeguridad.Any(d => Util.Igual(nombre, d) || Util.Termina(nombre, "." + d));

    private static Hallazgo Hosts(List<string> avisos, ref int elementos)
    {
        string[] lineas;
        // Sin archivo hosts no hay nada que revisar; uno que no se deja leer sí se avisa.
        try { lineas = File.ReadAllLines(RutaHosts); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception ex)
        {
            avisos.Add("No se pudo leer el archivo hosts: " + ex.Message);
            return null;
        }

        var marcadas = new List<string>();
        var motivos = new List<string>();
        bool seguridad = false;
        foreach (string linea in lineas)
        {
            elementos++;
            // Lo que sigue a # es comentario, también al final de una línea.
            string util = linea.Split('#')[0];
            var partes = util.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length < 2) continue;

            string direccion = partes[0];
            var nombres = partes.Skip(1).ToArray();
            bool nula = Nulas.Contains(direccion);
            bool deSeguridad = nombres.Any(DeSeguridad);
            // A block of an ordinary site (an ad blocker's list) is fine; only redirections and
            // blocks of security sites are reported.
            if (nula && !deSeguridad) continue;

            marcadas.Add(linea);
            seguridad |= deSeguridad;
            motivos.Add(nula
                ? $"Impide llegar a {string.Join(", ", nombres)}, necesario para actualizar Windows o el antivirus."
                : $"Envía {string.Join(", ", nombres)} a {direccion}, no a su dirección verdadera.");
        }
        if (marcadas.Count == 0) return null;

        var h = new Hallazgo
        {
            Clave = "red|hosts", Severidad = seguridad ? Severidad.Alta : Severidad.Media, Categoria = Categorias.Red,
            Titulo = "El archivo hosts desvía sitios web",
            Detalle = "Cuando escribes esos sitios tu computadora va a otra dirección o no llega a ninguna. "
                + "El malware lo usa para llevarte a páginas falsas o para impedir que te protejas. Si no pusiste tú esas líneas, quítalas.",
            Archivo = RutaHosts, Ubicacion = RutaHosts, Motivos = motivos,
            Accion = Accion.QuitarLineasHosts, AccionTexto = "Quitar esas líneas (requiere administrador)",
            Motor = Motores.Heuristica,
        };
        h.Datos["lineas"] = string.Join("\n", marcadas);
        return h;
    }

    private static Hallazgo Proxy(ref int elementos)
    {
        using var k = Registry.CurrentUser.OpenSubKey(ClaveInternet);
        if (k is null) return null;

        var motivos = new List<string>();
        elementos++;
        string servidor = k.GetValue("ProxyServer") as string;
        if (Equals(k.GetValue("ProxyEnable"), 1) && !string.IsNullOrWhiteSpace(servidor))
            motivos.Add($"Todo tu tráfico web pasa por {servidor}.");
        elementos++;
        // Un script de configuración automática decide él mismo por dónde pasa cada página.
        if (k.GetValue("AutoConfigURL") is string script && !string.IsNullOrWhiteSpace(script))
            motivos.Add($"Todo tu tráfico web pasa por {script}.");
        if (motivos.Count == 0) return null;

        return new Hallazgo
        {
            Clave = "red|proxy", Severidad = Severidad.Baja, Categoria = Categorias.Red,
            Titulo = "Tu conexión a internet pasa por un proxy",
            Detalle = "Si no configuraste tú un proxy ni usas uno en el trabajo, un programa pudo ponerlo "
                + "para ver o cambiar lo que navegas.",
            Ubicacion = @"HKCU\" + ClaveInternet, Motivos = motivos,
            Accion = Accion.DesactivarProxy, AccionTexto = "Desactivar el proxy",
            Motor = Motores.Heuristica,
        };
    }

    /// <summary>
    /// Anota en d los valores del proxy que hay, cada uno con su tipo («Nombre» y «Nombre|tipo»),
    /// para que RestaurarProxy los devuelva tal cual.
    /// </summary>
    public static void GuardarProxy(Dictionary<string, string> d)
    {
        using var k = Registry.CurrentUser.OpenSubKey(ClaveInternet);
        if (k is null) return;
        foreach (string nombre in ValoresProxy)
        {
            if (k.GetValue(nombre) is null) continue;
            var (tipo, dato) = Cuarentena.LeerValor(k, nombre);
            d[nombre] = dato;
            d[nombre + "|tipo"] = tipo;
        }
    }

    /// <summary>Apaga el proxy fijo y quita el script de configuración automática.</summary>
    public static void DesactivarProxy()
    {
        using var k = Registry.CurrentUser.CreateSubKey(ClaveInternet);
        k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        k.DeleteValue("AutoConfigURL", false);
    }

    /// <summary>Vuelve a escribir los valores que guardó GuardarProxy, con su tipo.</summary>
    public static void RestaurarProxy(Dictionary<string, string> d)
    {
        using var k = Registry.CurrentUser.CreateSubKey(ClaveInternet);
        foreach (string nombre in ValoresProxy)
            if (d.TryGetValue(nombre, out string dato))
                Cuarentena.EscribirValor(k, nombre, d.TryGetValue(nombre + "|tipo", out string tipo) ? tipo : null, dato);
    }
}
