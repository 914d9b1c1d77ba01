/*
 * Watches the automatic-startup registry keys, the startup folders and the downloads folder, and
 * raises Alerta without waiting for a full scan. Registry and startup-folder changes all end in
 * Programar, whose timer re-reads every startup entry and reports only keys missing from the
 * baseline taken in Iniciar. New downloads with a listed extension are polled until complete,
 * checked by heuristics and by Defender, and at most one finding is raised per check. Dispose
 * signals parar, which ends the registry threads and any download wait, then releases the watchers
 * and the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Resguardo.Motor;

/// <summary>
/// Detecta en el momento, sin esperar al siguiente barrido:
/// - cambios en las claves de inicio automático (RegNotifyChangeKeyValue),
/// - nuevos archivos en las carpetas de inicio,
/// - descargas que terminan (FileSystemWatcher);
/// y avisa de lo que encuentre.
/// </summary>
public sealed class Vigilancia : IDisposable
{
    /// <summary>
    /// Raised on registry threads, timer callbacks or thread-pool tasks, never on the thread that
    /// called Iniciar, so subscribers must marshal to their own thread.
    /// </summary>
    public event Action<Hallazgo> Alerta;

    private readonly ManualResetEvent parar = new ManualResetEvent(false);
    private readonly List<FileSystemWatcher> observadores = new List<FileSystemWatcher>();
    private readonly object cerrojo = new object();
    /// <summary>
    /// Paths whose download check is running, so the burst of Created and Changed events for one
    /// file starts a single check.
    /// </summary>
    private readonly HashSet<string> enCurso = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private System.Threading.Timer temporizador;

    /// <summary>Extensiones que se revisan cuando llegan a la carpeta de descargas.</summary>
    private static readonly HashSet<string> ExtDescarga = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".msi", ".scr", ".com", ".pif", ".bat", ".cmd", ".js", ".jse", ".vbs", ".vbe",
      ".wsf", ".hta", ".ps1", ".lnk", ".dll", ".zip", ".rar", ".7z", ".iso", ".img" };

    public void Iniciar()
    {
        // Baseline of existing entry keys, so only later additions alert; if Basicas throws, the
        // set stays empty and the first review reports every current entry.
        try { conocidas = new HashSet<string>(Persistencia.Basicas().Select(e => e.Clave)); } catch { }

        foreach (var (raiz, vista, clave) in Persistencia.ClavesRun)
        {
            // One thread per key because each blocks in WaitHandle.WaitAny; background threads do
            // not keep the process alive.
            var hilo = new Thread(() => VigilarClave(raiz, vista, clave)) { IsBackground = true, Name = "Resguardo " + clave };
            hilo.Start();
        }
        // Startup-folder events carry no entry data, so they only schedule a full re-read.
        foreach (var d in Persistencia.CarpetasDeInicio) Observar(d, (_, e) => Programar());

        Observar(Util.Descargas, (_, e) =>
        {
            string ruta = e is RenamedEventArgs r ? r.FullPath : e.FullPath;
            // The set ignores case, so "Setup.EXE" passes; the check runs on the thread pool
            // because its wait can last minutes and would block the watcher's event thread.
            if (!ExtDescarga.Contains(Util.Ext(ruta))) return;
            Task.Run(() => RevisarDescarga(ruta));
        });
    }

    #region Claves de registro

    /// <summary>Espera una notificación del registro sin gastar CPU.
    /// Hay que abrir la clave con la misma vista (32/64) que la que se vigila.</summary>
    private void VigilarClave(RegistryHive raiz, RegistryView vista, string clave)
    {
        try
        {
            using var basek = RegistryKey.OpenBaseKey(raiz, vista);
            using var k = basek.OpenSubKey(clave);
            if (k == null) return;
            using var ev = new AutoResetEvent(false);
            while (true)
            {
                // Asynchronous registration signals ev once for a name or value change, then must
                // be renewed, hence the call inside the loop; a nonzero result ends the thread.
                int rc = RegNotifyChangeKeyValue(k.Handle, false, 0x01 | 0x04, ev.SafeWaitHandle, true);
                if (rc != 0) return;
                int i = WaitHandle.WaitAny(new WaitHandle[] { ev, parar });
                // Index 1 is parar, set only by Dispose.
                if (i == 1) return;
                Programar();
            }
        }
        catch { }
    }

    /// <summary>Un navegador puede tocar varias claves a la vez: agrupamos.</summary>
    private void Programar()
    {
        lock (cerrojo)
        {
            temporizador?.Dispose();
            // Each event replaces the pending timer, so changes closer than 1500 ms apart collapse
            // into one review 1500 ms after the last of them.
            temporizador = new System.Threading.Timer(_ => RevisarInicio(), null, 1500, Timeout.Infinite);
        }
    }

    private void RevisarInicio()
    {
        List<EntradaInicio> ahora;
        try { ahora = Persistencia.Basicas(); } catch { return; }
        string propio = Util.RutaPropia;
        foreach (var e in ahora)
        {
            bool nueva;
            // Keys are never removed, so an entry deleted and later re-added with the same key
            // does not alert again.
            lock (cerrojo) nueva = conocidas.Add(e.Clave);
            if (!nueva) continue;
            // Entries whose command contains this program's own path are skipped.
            if (e.Comando.Contiene(propio)) continue;          // nosotros mismos
            try { var h = Analizador.EvaluarEntrada(e, true); if (h != null) Alerta?.Invoke(h); }
            catch { }
        }
    }
    private HashSet<string> conocidas = new HashSet<string>();

    #endregion

    #region Sistema de archivos

    private void Observar(string dir, FileSystemEventHandler h)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        try
        {
            var w = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            w.Created += h;
            w.Renamed += (s, e) => h(s, e);
            w.Changed += h;
            w.EnableRaisingEvents = true;
            observadores.Add(w);
        }
        catch { }
    }

    private void RevisarDescarga(string ruta)
    {
        lock (cerrojo) if (!enCurso.Add(ruta)) return;
        try
        {
            // Esperar a que el fichero esté completo: un tamaño estable y poder abrirlo.
            long anterior = -2;
            // Up to 120 rounds of 1500 ms, about three minutes: two consecutive equal positive
            // sizes plus a successful open end the wait; after the last round the check runs on
            // whatever is there.
            for (int i = 0; i < 120; i++)
            {
                // Stops if Dispose was called or the file vanished, as when a temporary download
                // is renamed.
                if (parar.WaitOne(1500) || !File.Exists(ruta)) return;
                long t = Util.Tamano(ruta);
                if (t == anterior && t > 0 && SePuedeAbrir(ruta)) break;
                anterior = t;
            }

            var hallazgos = new List<Hallazgo>();

            // Reputación y análisis de comportamiento del archivo.
            var hr = Heuristica.EvaluarArchivo(ruta, true, true);
            // Alerts on known malware or a score rated Media or higher.
            if (hr.MalwareConocido
                || Heuristica.SeveridadDe(hr.Puntos) >= Severidad.Media)
            {
                var h = new Hallazgo
                {
                    Clave = ("descarga|" + ruta).ToLowerInvariant(),
                    Severidad = hr.MalwareConocido ? Severidad.Critica : Heuristica.SeveridadDe(hr.Puntos),
                    Categoria = hr.MalwareConocido ? Categorias.Amenaza : Categorias.NoDeseado,
                    Titulo = (hr.MalwareConocido ? "Descargaste malware conocido: " : "Descarga sospechosa: ") + Util.Nombre(ruta),
                    Detalle = "No lo abras. Ponlo en cuarentena.",
                    Archivo = ruta,
                    Ubicacion = Util.Carpeta(ruta),
                    Motivos = hr.Motivos,
                    Accion = Accion.Cuarentena,
                    AccionTexto = "Poner en cuarentena",
                    Motor = hr.MalwareConocido ? Motores.Reputacion : Motores.Heuristica
                };
                h.Datos["origen"] = "archivo"; h.Datos["cuarentena"] = ruta;
                hallazgos.Add(h);
            }

            // Microsoft Defender conoce decenas de miles de firmas.
            foreach (var am in Defender.Analizar(ruta, CancellationToken.None))
            {
                var h = new Hallazgo
                {
                    Clave = ("descarga|defender|" + ruta).ToLowerInvariant(),
                    Severidad = Severidad.Critica,
                    Categoria = Categorias.Amenaza,
                    Titulo = "Descargaste una amenaza: " + am.Nombre,
                    Detalle = "El motor de Microsoft Defender la identificó. No la abras.",
                    Archivo = ruta,
                    Ubicacion = am.Archivo,
                    Accion = Accion.RemediarDefender,
                    AccionTexto = "Eliminar con Microsoft Defender",
                    Motor = Motores.Defender
                };
                h.Datos["origen"] = "archivo"; h.Datos["cuarentena"] = ruta;
                hallazgos.Add(h);
            }

            // Only the most severe finding is raised; the sort is stable, so if the heuristic
            // finding and Defender's are both Critica, the heuristic one, added first, wins.
            foreach (var h in hallazgos.OrderByDescending(x => x.Severidad).Take(1))
                Alerta?.Invoke(h);
        }
        catch { }
        finally { lock (cerrojo) enCurso.Remove(ruta); }
    }

    private static bool SePuedeAbrir(string ruta)
    {
        try
        {
            // Opening with FileShare.Read fails while another process still holds the file open
            // for writing.
            using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch { return false; }
    }

    #endregion

    #region Registro de Windows

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        bool bWatchSubtree, uint dwNotifyFilter, Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
        bool fAsynchronous);

    #endregion

    public void Dispose()
    {
        // Setting parar first wakes the registry threads and any download polling so they exit.
        parar.Set();
        foreach (var w in observadores) { try { w.Dispose(); } catch { } }
        observadores.Clear();
        lock (cerrojo) temporizador?.Dispose();
    }
}
