using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Resguardo.Motor;

/// <summary>
/// Todos los sitios desde los que Windows arranca un programa por su cuenta: claves Run,
/// carpetas de inicio, tareas programadas, servicios y los rincones que solo usa el malware
/// (Winlogon, AppInit_DLLs, LSA, IFEO, variables de entorno, COM, asociaciones y WMI).
/// </summary>
public static class Persistencia
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string Aprobados = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string Inicio = @"Microsoft\Windows\Start Menu\Programs\Startup";

    /// <summary>
    /// Lo que pesa cada origen por el sitio en sí. Run, carpetas, tareas y servicios los usan
    /// programas normales, así que se juzgan solo por su archivo y su comando.
    /// </summary>
    private static readonly Dictionary<string, (string Tipo, int Puntos, string Motivo)> Origenes = new()
    {
        ["registro"] = ("Registro (Run)", 0, null),
        ["carpeta"] = ("Carpeta de inicio", 0, null),
        ["tarea"] = ("Tarea programada", 0, null),
        ["servicio"] = ("Servicio", 0, null),
        ["winlogon"] = ("Inicio de sesión (Winlogon)", 80, "Cambia lo que Windows ejecuta al iniciar sesión; ningún programa normal lo toca."),
        ["appinit"] = ("AppInit_DLLs", 70, "Hace que una DLL se cargue dentro de casi todos los programas que abres."),
        ["lsa"] = ("Paquete de seguridad (LSA)", 80, "Carga una DLL en el proceso de Windows que guarda las contraseñas."),
        ["ifeo"] = ("Desvío de programa (IFEO)", 80, "Al abrir ese programa Windows ejecuta otro en su lugar."),
        ["entorno"] = ("Variable de entorno", 60, "Una variable del usuario hace que Windows ejecute o cargue algo; los programas normales no la usan."),
        ["com"] = ("Componente COM sustituido", 50, "Una copia a nivel de usuario reemplaza un componente de Windows."),
        ["secuestro"] = ("Asociación secuestrada", 80, "Es el truco conocido para abrir programas con permisos elevados sin pasar por el aviso de Windows."),
        ["wmi"] = ("Suscripción WMI", 80, "Queda escondida en WMI y ejecuta algo cuando ocurre un evento del sistema."),
    };

    /// <summary>Paquetes de LSA que trae Windows (el «""» literal es el valor vacío de Security Packages).</summary>
    private static readonly HashSet<string> PaquetesWindows = new(StringComparer.OrdinalIgnoreCase)
    {
        "msv1_0", "kerberos", "negotiate", "schannel", "wdigest", "tspkg", "pku2u", "cloudap",
        "livessp", "negoexts", "scecli", "rassfm", "\"\"",
    };

    #region Registro

    /// <summary>La clave abierta, o null si no existe o no se puede abrir (por permisos, casi siempre).</summary>
    public static RegistryKey Abrir(RegistryHive raiz, RegistryView vista, string clave, bool escritura)
    {
        try
        {
            using var @base = RegistryKey.OpenBaseKey(raiz, vista);
            return @base.OpenSubKey(clave, escritura);
        }
        catch { return null; }
    }

    /// <summary>
    /// La raíz y la vista que nombran los datos de un hallazgo o de la cuarentena ("HKLM" o "HKCU",
    /// "32" o "64"). With "32" the 32-bit view is used; otherwise HKLM is forced to the 64-bit
    /// view, and HKCU uses the default view of the process. Reading and restoring both go through
    /// here, so a value read in one view is restored in the same one.
    /// </summary>
    public static (RegistryHive, RegistryView) Raiz(string raiz, string vista)
    {
        var hive = raiz == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        return (hive, vista == "32" ? RegistryView.Registry32 : hive == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default);
    }

    public static RegistryKey Abrir(string raiz, string vista, string clave, bool escritura)
    {
        var (hive, view) = Raiz(raiz, vista);
        return Abrir(hive, view, clave, escritura);
    }

    public static string NombreRaiz(RegistryHive raiz) => raiz == RegistryHive.LocalMachine ? "HKLM" : "HKCU";

    /// <summary>Run y RunOnce del usuario y del equipo; las del equipo, en sus dos vistas.</summary>
    public static readonly (RegistryHive, RegistryView, string)[] ClavesRun =
    {
        (RegistryHive.CurrentUser, RegistryView.Default, Run),
        (RegistryHive.CurrentUser, RegistryView.Default, RunOnce),
        (RegistryHive.LocalMachine, RegistryView.Registry64, Run),
        (RegistryHive.LocalMachine, RegistryView.Registry64, RunOnce),
        (RegistryHive.LocalMachine, RegistryView.Registry32, Run),
        (RegistryHive.LocalMachine, RegistryView.Registry32, RunOnce),
    };

    #endregion

    /// <summary>La carpeta de inicio del usuario y la común; si Windows no da la ruta, la de siempre.</summary>
    public static string[] CarpetasDeInicio => new[]
    {
        OBien(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Util.Unir(Util.AppData, Inicio)),
        OBien(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Util.Unir(Util.ProgramData, Inicio)),
    };

    private static string OBien(string ruta, string habitual) => string.IsNullOrEmpty(ruta) ? habitual : ruta;

    /// <summary>Lo que vigila Vigilancia: las claves Run y las carpetas de inicio.</summary>
    public static List<EntradaInicio> Basicas()
    {
        var lista = new List<EntradaInicio>();
        LeerRun(lista);
        LeerCarpetas(lista);
        return lista;
    }

    /// <summary>
    /// Todos los orígenes. Cada uno se lee por separado: si uno falla (sin permisos, o sin
    /// COM o WMI) queda un aviso y los demás siguen.
    /// </summary>
    public static List<EntradaInicio> Todas(List<string> avisos)
    {
        var lista = new List<EntradaInicio>();
        var fuentes = new (string Que, Action<List<EntradaInicio>> Leer)[]
        {
            ("las claves Run del registro", LeerRun), ("las carpetas de inicio", LeerCarpetas),
            ("las tareas programadas", LeerTareas), ("los servicios", LeerServicios),
            ("los valores de Winlogon", LeerWinlogon), ("las DLL de AppInit_DLLs", LeerAppInit),
            ("los paquetes de seguridad de LSA", LeerLsa), ("los desvíos de programas (IFEO)", LeerIfeo),
            ("las variables de entorno del usuario", LeerEntorno), ("los componentes COM del usuario", LeerCom),
            ("las asociaciones de archivos del usuario", LeerSecuestros), ("las suscripciones WMI", LeerWmi),
        };
        foreach (var (que, leer) in fuentes)
        {
            try { leer(lista); }
            catch (Exception ex) { avisos.Add($"No se pudieron revisar {que}: {ex.Message}"); }
        }
        return lista;
    }

    private static EntradaInicio Nueva(List<EntradaInicio> lista, string origen, string ubicacion, string nombre, string comando)
    {
        var (tipo, puntos, motivo) = Origenes[origen];
        var e = new EntradaInicio
        {
            Origen = origen, Tipo = tipo, Ubicacion = ubicacion, Nombre = nombre, Comando = comando,
            PuntosBase = puntos, MotivoBase = motivo,
        };
        lista.Add(e);
        return e;
    }

    /// <summary>Una entrada guardada en un valor del registro, con lo que Remediacion necesita para quitarlo.</summary>
    private static EntradaInicio Registro(List<EntradaInicio> lista, string origen, string raiz, string vista,
        string clave, string valor, string nombre, string comando)
    {
        // The view goes into Ubicacion so the same value in both HKLM views gives two keys.
        var e = Nueva(lista, origen, raiz + @"\" + clave + (vista == "32" ? " (32 bits)" : ""), nombre, comando);
        e.Datos["raiz"] = raiz;
        e.Datos["vista"] = vista;
        e.Datos["clave"] = clave;
        e.Datos["valor"] = valor;
        return e;
    }

    /// <summary>Explorer anota en StartupApproved lo que se apagó desde el Administrador de tareas: primer byte 3.</summary>
    private static bool Apagada(string raiz, string sub, string nombre)
    {
        using var k = Abrir(raiz, "64", Aprobados + sub, false);
        return k?.GetValue(nombre) is byte[] b && b.Length > 0 && b[0] == 3;
    }

    private static string Cita(string ruta) => "\"" + ruta.Trim('"') + "\"";

    private static void LeerRun(List<EntradaInicio> lista)
    {
        foreach (var (raiz, vista, clave) in ClavesRun)
        {
            using var k = Abrir(raiz, vista, clave, false);
            if (k == null) continue;
            string r = NombreRaiz(raiz), v = vista == RegistryView.Registry32 ? "32" : "64";
            // Only Run can be switched off from Task Manager; the 32-bit values go under "Run32".
            string aprobados = clave == Run ? (v == "32" ? "Run32" : "Run") : null;
            foreach (var valor in k.GetValueNames())
            {
                var e = Registro(lista, "registro", r, v, clave, valor, valor, Convert.ToString(k.GetValue(valor)));
                e.Desactivada = aprobados != null && Apagada(r, aprobados, valor);
            }
        }
    }

    private static void LeerCarpetas(List<EntradaInicio> lista)
    {
        var carpetas = CarpetasDeInicio;
        for (int i = 0; i < carpetas.Length; i++)
        {
            if (!Directory.Exists(carpetas[i])) continue;
            foreach (var f in Directory.GetFiles(carpetas[i]))
            {
                string nombre = Util.Nombre(f);
                if (Util.Igual(nombre, "desktop.ini")) continue;   // la apariencia de la carpeta, no arranca nada
                string comando = Cita(f);
                if (Util.Ext(f) == ".lnk")
                {
                    var (destino, argumentos) = Accesos.Leer(f);
                    if (destino != null) comando = (Cita(destino) + " " + argumentos).Trim();
                }
                var e = Nueva(lista, "carpeta", carpetas[i], nombre, comando);
                e.Datos["acceso"] = f;
                // The user's folder is switched off under HKCU, the common one under HKLM.
                e.Desactivada = Apagada(i == 0 ? "HKCU" : "HKLM", "StartupFolder", nombre);
            }
        }
    }

    private static void LeerTareas(List<EntradaInicio> lista)
    {
        dynamic servicio = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        servicio.Connect();
        Carpeta(servicio.GetFolder("\\"));

        void Carpeta(dynamic carpeta)
        {
            foreach (dynamic t in carpeta.GetTasks(1))          // 1: también las ocultas
            {
                string ruta = t.Path;
                bool activa = t.Enabled;
                // One entry per program it runs; they share the key, and Analizador keeps the worst.
                foreach (dynamic a in t.Definition.Actions)
                {
                    if ((int)a.Type != 0) continue;             // 0: ejecutar un programa
                    string programa = a.Path, argumentos = a.Arguments;
                    var e = Nueva(lista, "tarea", "Programador de tareas", ruta, (Cita(programa) + " " + argumentos).Trim());
                    e.Datos["tarea"] = ruta;
                    e.Desactivada = !activa;
                }
            }
            foreach (dynamic sub in carpeta.GetFolders(0)) Carpeta(sub);
        }
    }

    private static void LeerServicios(List<EntradaInicio> lista)
    {
        const string servicios = @"SYSTEM\CurrentControlSet\Services";
        using var k = Abrir("HKLM", "64", servicios, false);
        if (k == null) return;
        foreach (var nombre in k.GetSubKeyNames())
        {
            using var s = k.OpenSubKey(nombre);
            if (s == null) continue;
            int tipo = s.GetValue("Type") as int? ?? 0, inicio = s.GetValue("Start") as int? ?? 3;
            // 0x10 and 0x20 are programs (own or shared svchost process); 1 and 2 are drivers.
            // Start 2 is automatic and 4 disabled; manual ones don't start by themselves.
            if ((tipo & 0x30) == 0 || (inicio != 2 && inicio != 4) || s.GetValue("ImagePath") is not string imagen) continue;
            var e = Registro(lista, "servicio", "HKLM", "64", servicios + @"\" + nombre, "ImagePath", nombre, imagen);
            e.Desactivada = inicio == 4;
            e.Datos["servicio"] = nombre;
            using var p = s.OpenSubKey("Parameters");
            if (p?.GetValue("ServiceDll") is string dll) e.Datos["dll"] = dll;
        }
    }

    private static void LeerWinlogon(List<EntradaInicio> lista)
    {
        const string clave = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        using var k = Abrir("HKLM", "64", clave, false);
        if (k == null) return;
        foreach (var (valor, propio) in new[] { ("Shell", "explorer.exe"), ("Userinit", Util.Unir(Util.System32, "userinit.exe") + ",") })
        {
            if (k.GetValue(valor) is not string actual || actual.Trim().Length == 0 || Util.Igual(actual.Trim(), propio)) continue;
            var e = Registro(lista, "winlogon", "HKLM", "64", clave, valor, valor, actual);
            e.Datos["restablecer"] = propio;
            e.Datos["tipoValor"] = "String";
        }
    }

    private static void LeerAppInit(List<EntradaInicio> lista)
    {
        const string clave = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
        foreach (var vista in new[] { "64", "32" })
        {
            using var k = Abrir("HKLM", vista, clave, false);
            if (k?.GetValue("AppInit_DLLs") is not string dll || dll.Trim().Length == 0) continue;
            var e = Registro(lista, "appinit", "HKLM", vista, clave, "AppInit_DLLs", "AppInit_DLLs", dll.Trim());
            e.Datos["restablecer"] = "";
            e.Datos["tipoValor"] = "String";
        }
    }

    private static void LeerLsa(List<EntradaInicio> lista)
    {
        const string clave = @"SYSTEM\CurrentControlSet\Control\Lsa";
        using var k = Abrir("HKLM", "64", clave, false);
        if (k == null) return;
        foreach (var valor in new[] { "Authentication Packages", "Notification Packages", "Security Packages" })
        {
            if (k.GetValue(valor) is not string[] paquetes) continue;
            foreach (var p in paquetes.Where(x => x.Length > 0 && !PaquetesWindows.Contains(x)))
            {
                // LSA loads each name as a DLL from System32.
                var e = Registro(lista, "lsa", "HKLM", "64", clave, valor, $"{valor}: {p}", Util.Unir(Util.System32, p + ".dll"));
                e.Datos["restablecer"] = string.Join("\n", paquetes.Where(x => x != p));
                e.Datos["tipoValor"] = "MultiString";
            }
        }
    }

    private static void LeerIfeo(List<EntradaInicio> lista)
    {
        const string clave = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
        using var k = Abrir("HKLM", "64", clave, false);
        if (k == null) return;
        foreach (var programa in k.GetSubKeyNames())
        {
            using var s = k.OpenSubKey(programa);
            if (s?.GetValue("Debugger") is string depurador && depurador.Trim().Length > 0)
                Registro(lista, "ifeo", "HKLM", "64", clave + @"\" + programa, "Debugger", programa, depurador);
        }
    }

    private static void LeerEntorno(List<EntradaInicio> lista)
    {
        using var k = Abrir("HKCU", "64", "Environment", false);
        if (k == null) return;
        // Windows runs this script at every logon.
        if (k.GetValue("UserInitMprLogonScript") is string guion && guion.Trim().Length > 0)
            Registro(lista, "entorno", "HKCU", "64", "Environment", "UserInitMprLogonScript", "UserInitMprLogonScript", guion);
        // With these, every .NET program of the user loads the profiler DLL.
        if (Convert.ToString(k.GetValue("COR_ENABLE_PROFILING")) == "1" && k.GetValue("COR_PROFILER") != null)
        {
            var e = Registro(lista, "entorno", "HKCU", "64", "Environment", "COR_PROFILER", "COR_PROFILER",
                Convert.ToString(k.GetValue("COR_PROFILER_PATH") ?? k.GetValue("COR_PROFILER")));
            e.Datos["valores"] = "COR_ENABLE_PROFILING\nCOR_PROFILER\nCOR_PROFILER_PATH";
        }
    }

    private static void LeerCom(List<EntradaInicio> lista)
    {
        const string clsid = @"Software\Classes\CLSID";
        using var k = Abrir("HKCU", "64", clsid, false);
        if (k == null) return;
        foreach (var id in k.GetSubKeyNames())
        {
            using var s = k.OpenSubKey(id + @"\InprocServer32");
            if (s?.GetValue("") is not string dll || dll.Length == 0) continue;
            // The user's copy wins over the machine's, so a CLSID that Windows already has is hijacked.
            using var deWindows = Abrir("HKLM", "64", @"SOFTWARE\Classes\CLSID\" + id, false);
            if (deWindows != null)
                Registro(lista, "com", "HKCU", "64", clsid + @"\" + id + @"\InprocServer32", "", id, dll);
        }
    }

    private static void LeerSecuestros(List<EntradaInicio> lista)
    {
        // Programs that Windows opens elevated without asking look these up in HKCU first.
        foreach (var clase in new[] { "ms-settings", "mscfile", "exefile" })
        {
            string clave = $@"Software\Classes\{clase}\shell\open\command";
            using var k = Abrir("HKCU", "64", clave, false);
            if (k?.GetValue("") is string comando && comando.Trim().Length > 0)
                Registro(lista, "secuestro", "HKCU", "64", clave, "", clase, comando);
        }
    }

    private static void LeerWmi(List<EntradaInicio> lista)
    {
        foreach (var (clase, campo, otro) in new[]
                 {
                     ("CommandLineEventConsumer", "CommandLineTemplate", "ExecutablePath"),
                     ("ActiveScriptEventConsumer", "ScriptFileName", "ScriptText"),
                 })
        {
            using var buscador = new ManagementObjectSearcher(@"root\subscription", "SELECT * FROM " + clase);
            foreach (ManagementObject o in buscador.Get())
            {
                var e = Nueva(lista, "wmi", @"root\subscription\" + clase, Convert.ToString(o["Name"]),
                    Convert.ToString(o[campo] ?? o[otro]));
                e.Datos["wmi"] = o.Path.Path;
            }
        }
    }
}
