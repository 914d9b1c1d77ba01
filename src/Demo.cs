/*
 * Builds fixed sample data for the interface without running any analysis: a report with eight
 * findings, a Defender status and three quarantine entries. Every finding goes through Ejemplo,
 * which gives it the Neutralizar action and uses its title as its key. Informe then replaces the
 * action of two findings by their position in the list. All times are computed from the current
 * day or moment, so the data always looks recent.
 */
using System;
using System.Collections.Generic;
using Resguardo.Motor;

namespace Resguardo;

/// <summary>
/// Datos de ejemplo que no pasan por el análisis: sirven para capturar la interfaz sin un equipo
/// comprometido y sin malware que lo respalde.
/// </summary>
internal static class Demo
{
    public static Informe Informe()
    {
        // The times hang off today's midnight, so the report always ends at 09:41 today. The start
        // is that time minus 2 min 38 s, which gives 09:38:22.
        var hoy = DateTime.Today;
        var fin = hoy.AddHours(9).AddMinutes(41);
        // The findings are added in descending order of severity. The indexes used below depend on
        // this exact order.
        var informe = new Informe
        {
            Modo = "Análisis rápido",
            Inicio = fin.AddMinutes(-2).AddSeconds(-38),
            Fin = fin,
            Elementos = 1286,
            Archivos = 574,
            Consultas = 212,
            Hallazgos =
            {
                Ejemplo(Severidad.Critica, "Amenaza", "Amenaza: Trojan:Win32/Wacatac.B!ml",
                    "El motor de Microsoft Defender identificó este archivo como malicioso.",
                    @"C:\Users\Ana\Downloads\factura_octubre.pdf.exe",
                    "Eliminar con Microsoft Defender", "Motor de Microsoft Defender",
                    "Tiene doble extensión para hacerse pasar por un documento."),
                Ejemplo(Severidad.Critica, "Inicio automático", "«WinHelper» arranca con Windows",
                    "Es malware conocido y Windows lo ejecuta automáticamente.",
                    @"C:\Users\Ana\AppData\Roaming\WinHelper\svch0st.exe",
                    "Quitar del inicio y apartar el archivo", "Reputación (Team Cymru)",
                    "Es un archivo malicioso conocido: lo detecta el 61 % de los antivirus según el registro de Team Cymru.",
                    "Su nombre imita al de svchost.exe, un programa de Windows.",
                    "No tiene firma digital del fabricante.",
                    "Está en ejecución ahora mismo."),
                Ejemplo(Severidad.Alta, "Inicio automático", "Tarea programada «UpdateCheck»",
                    "Windows la ejecuta según un calendario o un evento.",
                    @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
                    "Desactivar la tarea", "Análisis de comportamiento de Resguardo",
                    "Ejecuta PowerShell con un comando escondido en Base64.",
                    "Abre PowerShell en una ventana oculta.",
                    "Descarga algo de internet cada vez que se ejecuta."),
                Ejemplo(Severidad.Media, "Navegador", "Extensión «Search Tab Pro» en Google Chrome",
                    "Una extensión instalada fuera de la tienda puede mostrar publicidad, cambiar tus " +
                    "búsquedas o espiar lo que haces en la web. Si no la instalaste tú, quítala.",
                    @"C:\Users\Ana\AppData\Local\SearchTab\ext",
                    "Apartar la carpeta de la extensión", "Análisis de comportamiento de Resguardo",
                    "La cargó un programa por línea de comandos (--load-extension).",
                    "Puede leer y modificar todas las páginas que visitas."),
                Ejemplo(Severidad.Media, "Programa no deseado", "Wave Browser está instalado",
                    "Los fabricantes de seguridad lo consideran un programa potencialmente no deseado " +
                    "(PUP). Si no lo instalaste a propósito, desinstálalo.",
                    @"C:\Users\Ana\AppData\Local\WaveBrowser",
                    "Abrir su desinstalador", "Análisis de comportamiento de Resguardo",
                    "Navegador que se instala con engaños y cambia tu buscador."),
                Ejemplo(Severidad.Media, "Configuración de seguridad", "El bloqueo de programas no deseados está desactivado",
                    "Microsoft Defender puede bloquear adware, barras de herramientas y programas que llegan " +
                    "escondidos en otros instaladores, pero en Windows viene apagado.",
                    null, "Activarlo (requiere administrador)", "Microsoft Defender"),
                Ejemplo(Severidad.Baja, "Red", "Tu conexión a internet pasa por un proxy",
                    "Si no configuraste tú un proxy ni usas uno en el trabajo, un programa pudo ponerlo " +
                    "para ver o cambiar lo que navegas.",
                    null, "Desactivar el proxy", "Análisis de comportamiento de Resguardo",
                    "Todo tu tráfico web pasa por 127.0.0.1:8899."),
                Ejemplo(Severidad.Baja, "Configuración de seguridad", "La protección contra alteraciones está apagada",
                    "Impide que un programa malicioso apague el antivirus. Solo se puede activar a mano " +
                    "en Seguridad de Windows.",
                    null, "Abrir Seguridad de Windows", "Microsoft Defender")
            }
        };
        // Zero-based index 5 is the sixth finding, the one about blocking unwanted programs. If
        // the list is reordered or an entry is inserted, this action lands on the wrong finding.
        informe.Hallazgos[5].Accion = Accion.ActivarPua;
        // Index 7 is the last finding, the one about tamper protection. It gets an action that
        // opens Windows Security instead of neutralizing something.
        informe.Hallazgos[7].Accion = Accion.AbrirSeguridadWindows;
        return informe;
    }

    /// <summary>
    /// Alteraciones is false, which matches the finding that says tamper protection is off. The
    /// signature time is three hours before the moment of the call.
    /// </summary>
    public static EstadoDefender Estado() => new()
    {
        Disponible = true, Antivirus = true, TiempoReal = true, Comportamiento = true,
        Alteraciones = false,
        FirmasActualizadas = DateTime.Now.AddHours(-3), EdadFirmasDias = 0,
        Pua = 0, Version = "4.18.26100.4"
    };

    /// <summary>
    /// A new list is built on every call. The three entries cover the types archivo, registro and
    /// acceso, and the first two share the same timestamp: two days ago at 18:12.
    /// </summary>
    public static List<ElementoCuarentena> Cuarentena() =>
    [
        new()
        {
            // Only the file entry sets Tamano. The registry and shortcut entries leave it at its
            // default value.
            Tipo = "archivo", Nombre = "crack_photoshop_2026.exe",
            RutaOriginal = @"C:\Users\Ana\Downloads\crack_photoshop_2026.exe", Tamano = 4_812_331,
            Fecha = DateTime.Today.AddDays(-2).AddHours(18).AddMinutes(12),
            Motivo = "Malware conocido: crack_photoshop_2026.exe"
        },
        new()
        {
            Tipo = "registro", Nombre = "MediaUpdater",
            RutaOriginal = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            Fecha = DateTime.Today.AddDays(-2).AddHours(18).AddMinutes(12),
            Motivo = "«MediaUpdater» arranca con Windows"
        },
        new()
        {
            Tipo = "acceso", Nombre = "Google Chrome.lnk",
            RutaOriginal = @"C:\Users\Ana\Desktop\Google Chrome.lnk",
            Fecha = DateTime.Today.AddDays(-9).AddHours(11).AddMinutes(3),
            Motivo = "El acceso directo abre el navegador con algo añadido"
        }
    ];

    /// <summary>
    /// The reasons passed through params are copied into a new list, so a call with no reasons,
    /// like the last two findings, gets an empty list. Clave is the title, so two samples with the
    /// same title would share a key.
    /// </summary>
    internal static Hallazgo Ejemplo(Severidad s, string cat, string titulo, string detalle,
        string? archivo, string accion, string motor, params string[] motivos) => new()
        {
            Severidad = s, Categoria = cat, Titulo = titulo, Detalle = detalle,
            Archivo = archivo, AccionTexto = accion, Accion = Accion.Neutralizar,
            Motor = motor, Motivos = new List<string>(motivos), Clave = titulo
        };
}
