using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Resguardo.Motor;

namespace Resguardo;

public partial class App : System.Windows.Application
{
    private Mutex? mutex;
    private EventWaitHandle? senal;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        DispatcherUnhandledException += Error_NoControlado;

        // Modo analista: análisis en consola, sin interfaz y sin tocar la instancia abierta
        if (args.Contains("--analizar"))
        {
            // Console mode returns before the mutex is created, so a scan from the command line
            // runs even while the window is open, and the exit code becomes the process exit code.
            Shutdown(ModoConsola(args));
            return;
        }

        // Captura de la interfaz: no pasa por la instancia única ni muestra la ventana
        bool captura = args.Contains("--captura");

        // In capture mode neither the mutex nor the event is created, so senal stays null; capture
        // returns before the wait registration that dereferences it.
        if (!captura)
        {
            // Instancia única: si ya hay una, pido que se muestre y me cierro
            mutex = new Mutex(true, @"Local\ResguardoAntimalware", out bool unica);
            // The event is auto-reset, so each Set wakes exactly one registered wait; the running
            // instance keeps a single permanent wait on it.
            senal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ResguardoMostrar");
            // Con --esperar se aguarda hasta 15 s a que la otra instancia se cierre
            if (!unica && args.Contains("--esperar"))
                try { unica = mutex.WaitOne(15000); } catch (AbandonedMutexException) { unica = true; }
            // A second instance only signals the first to show itself and exits with 0, never
            // opening its own window.
            if (!unica) { senal.Set(); Shutdown(0); return; }
        }

        var ventana = new MainWindow(args);
        MainWindow = ventana;
        if (captura)
        {
            ventana.Capturar(args);
            return;
        }
        // With --segundo-plano the window exists but stays hidden until another launch sets the
        // event.
        if (!args.Contains("--segundo-plano"))
            ventana.Show();
        // The callback runs on a thread-pool thread, so showing the window has to be marshalled to
        // the UI dispatcher; a timeout of -1 with executeOnlyOnce false keeps it firing on every
        // signal for the life of the process.
        ThreadPool.RegisterWaitForSingleObject(senal!, (_, _) => Dispatcher.BeginInvoke(new Action(ventana.MostrarVentana)), null, -1, false);
    }

    /// <summary>
    /// Corre el análisis sin ventana, vuelca el informe a un JSON y sale con código 0 si no quedó
    /// ningún hallazgo de severidad media o mayor.
    /// </summary>
    private static int ModoConsola(string[] args)
    {
        // Returns the token after the option name, or null when the option is absent or is the
        // last argument.
        string? Arg(string nombre)
        {
            int i = Array.IndexOf(args, nombre);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        // Any value other than "completo" or "carpeta", including a missing one, falls back to the
        // quick scan.
        var modo = (Arg("--analizar") ?? "rapido").ToLowerInvariant() switch
        {
            "completo" => ModoAnalisis.Completo,
            "carpeta" => ModoAnalisis.Personalizado,
            _ => ModoAnalisis.Rapido
        };
        if (args.Contains("--sin-reputacion")) Reputacion.Habilitada = false;
        var salida = Arg("--informe") ?? Path.Combine(Environment.CurrentDirectory, "informe-resguardo.json");

        try
        {
            // Autoprueba: escribe el resultado de cada prueba y sale con 1 si alguna falló
            if (Arg("--analizar") == "autoprueba")
            {
                var fallas = Autoprueba.Ejecutar();
                File.WriteAllLines(salida, fallas, new System.Text.UTF8Encoding(false));
                return fallas.Any(l => l.StartsWith("FALLA")) ? 1 : 0;
            }
            // Consulta de un hash concreto: para verificar a mano si un archivo conocido se detecta
            var hash = Arg("--hash");
            if (hash is not null)
            {
                var r = Reputacion.Consultar(hash);
                File.WriteAllText(salida, new JavaScriptSerializer().Serialize(r), new System.Text.UTF8Encoding(false));
                // Exit code 1 means the hash is known, 0 means it is not.
                return r.Conocido ? 1 : 0;
            }

            var config = Config.Cargar();
            var analizador = new Analizador(null, CancellationToken.None, config.Ignorados);
            var informe = analizador.Ejecutar(modo, Arg("--carpeta"));
            // The report may hold many findings, so the serializer's default length limit is
            // lifted to avoid an exception on large reports.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var json = ser.Serialize(informe);
            File.WriteAllText(salida, json, new System.Text.UTF8Encoding(false));
            // Exit codes: 0 clean or only low-severity findings, 1 at least one finding of medium
            // severity or higher, 2 an exception, whose text goes next to the report path.
            return informe.Hallazgos.Any(h => h.Severidad >= Severidad.Media) ? 1 : 0;
        }
        catch (Exception ex)
        {
            // A failure while writing the error file is swallowed so the exit code stays 2.
            try { File.WriteAllText(salida + ".error.txt", ex.ToString()); } catch { }
            return 2;
        }
    }

    private void Error_NoControlado(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // The log folder may not exist yet on first run; creating it here lets the append
            // below succeed.
            Directory.CreateDirectory(Config.Carpeta);
            File.AppendAllText(Path.Combine(Config.Carpeta, "errores.log"),
                DateTime.Now.ToString("s") + "  " + e.Exception + Environment.NewLine + Environment.NewLine);
        }
        catch { }
        e.Handled = true;   // que la app no se cierre por un error de interfaz
        // The dialog is wrapped in its own try so that an error while showing it cannot reenter
        // this handler.
        try { Dialogo.Preguntar(MainWindow, "Algo salió mal", "Resguardo tuvo un error inesperado y lo anotó en AppData\\Local\\Resguardo\\errores.log.\n\n" + e.Exception.Message, "Entendido", null); } catch { }
    }
}
