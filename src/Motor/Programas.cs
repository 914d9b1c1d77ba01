using System.Collections.Generic;
using Microsoft.Win32;

namespace Resguardo.Motor;

/// <summary>
/// Programas instalados que los fabricantes de seguridad tienen por no deseados, según las
/// entradas de «Aplicaciones instaladas» de Windows.
/// </summary>
public static class Programas
{
    private const string ClaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Programas no deseados muy extendidos, cada uno con el motivo. The name is looked for inside
    /// DisplayName, which often carries a version or a suffix.
    /// </summary>
    private static readonly (string Nombre, string Motivo)[] NoDeseados =
    {
        ("Wave Browser", "Navegador que se instala con engaños y cambia tu buscador."),
        ("OneLaunch", "Barra de escritorio que llega escondida en otros instaladores y te muestra publicidad."),
        ("Shift Browser", "Navegador que se promociona con anuncios engañosos y cambia tu buscador."),
        ("Web Companion", "Llega escondido en otros instaladores y cambia tu página de inicio y tu buscador."),
        ("ByteFence", "Antimalware que se instala junto a otros programas sin pedirlo y cambia tu buscador."),
        ("Segurazo", "Falso antivirus que llega escondido en otros instaladores y se resiste a ser desinstalado."),
        ("SAntivirus", "Falso antivirus que llega escondido en otros instaladores y se resiste a ser desinstalado."),
        ("Reimage Repair", "Exagera los problemas de la computadora para venderte la reparación."),
    };

    // Where Windows lists installed programs: for the whole machine (64 and 32 bits) and per
    // user, with the path as regedit shows it.
    private static readonly (RegistryHive Raiz, RegistryView Vista, string Texto)[] Lugares =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, RegistryView.Registry32, @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, RegistryView.Default, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
    };

    public static List<Hallazgo> Revisar(ref int elementos)
    {
        var lista = new List<Hallazgo>();
        foreach (var (raiz, vista, texto) in Lugares)
        {
            using var clave = Persistencia.Abrir(raiz, vista, ClaveDesinstalar, false);
            if (clave is null) continue;
            foreach (string sub in clave.GetSubKeyNames())
            {
                using var entrada = clave.OpenSubKey(sub);
                if (entrada is null) continue;
                elementos++;
                string nombre = entrada.GetValue("DisplayName") as string;
                foreach (var (buscado, motivo) in NoDeseados)
                {
                    if (!Util.Contiene(nombre, buscado)) continue;
                    var h = new Hallazgo
                    {
                        // The same program listed in several places is one finding.
                        Clave = ("programa|" + nombre).ToLowerInvariant(), Severidad = Severidad.Media,
                        Categoria = Categorias.NoDeseado, Titulo = nombre + " está instalado",
                        Detalle = "Los fabricantes de seguridad lo consideran un programa potencialmente no deseado " +
                            "(PUP). Si no lo instalaste a propósito, desinstálalo.",
                        Archivo = entrada.GetValue("InstallLocation") as string,
                        Ubicacion = texto + "\\" + sub, Motivos = { motivo },
                        Accion = Accion.Desinstalar, AccionTexto = "Abrir su desinstalador",
                        Motor = Motores.Heuristica,
                    };
                    h.Datos["desinstalar"] = entrada.GetValue("UninstallString") as string;
                    lista.Add(h);
                    break;
                }
            }
        }
        return lista;
    }
}
